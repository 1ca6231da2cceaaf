/*
 * Builds and runs the modal window for sending a request for quotation to suppliers. ShowRfqSend
 * checks write access, syncs suppliers and shows the form from RfqBuildSendForm, then reports
 * whether the form's Tag came back as "sent". The builder wires local delegates together: fill
 * rebuilds the supplier rows from the store and the filters and then calls summary and preview;
 * summary counts the ticked rows and enables Send and Chat; preview composes the message for one
 * supplier. The RfqSendView object v carries the shared state: the set of ticked keys,
 * per-supplier results, and the Filling, Ready, Busy and Cancelled flags that keep handlers quiet
 * during rebuilds and sending. The static helpers at the end turn list rows, the language choice,
 * the draft and a sent record into the values the window uses.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace ValroLor
{
    partial class MainForm
    {
        // The send window: the supplier roster on the left with brand and type
        // filters, the composed message on the right, a button that opens the
        // account window, and a progress footer. Closing the window while
        // sending abandons the remaining messages.
        bool ShowRfqSend(IWin32Window owner)
        {
            RfqRequireWrite();
            bool sent = false;
            // The dialog only runs inside this delegate, so sent stays false and false is returned
            // if RfqWindowOnce does not invoke it.
            RfqWindowOnce("send", delegate
            {
                RfqSyncFairSuppliers();
                using (Form form = RfqBuildSendForm())
                {
                    form.ShowDialog(owner);
                    // Success is read from the form's Tag, not from DialogResult; any Tag other
                    // than the string "sent", including null, yields false.
                    sent = (form.Tag as string) == "sent";
                }
            });
            return sent;
        }

        Form RfqBuildSendForm()
        {
            RfqStore store = Rfq();
            RfqRequest draft = store.Draft;

            RfqSendView v = new RfqSendView();
            Form form = new Form();
            form.Name = "rfqSend";
            // The title shows the number that NextNumber gives for the current UTC time, not the
            // draft's own number.
            form.Text = RfqText.F("sendTitle", store.NextNumber(DateTime.UtcNow));
            form.StartPosition = FormStartPosition.CenterParent;
            form.Size = new Size(1180, 720);
            form.MinimumSize = new Size(1000, 600);
            form.ShowInTaskbar = false;
            form.MinimizeBox = false;
            form.Font = Font;

            FlowLayoutPanel fromBar = new FlowLayoutPanel();
            fromBar.Name = "rfqFromBar";
            fromBar.Dock = DockStyle.Top;
            fromBar.AutoSize = true;
            fromBar.Padding = new Padding(6, 6, 6, 2);
            fromBar.WrapContents = false;
            v.From = TextAccessController.Content(new Label());
            v.From.Name = "rfqFrom";
            v.From.AutoSize = true;
            v.From.Margin = new Padding(3, 8, 10, 3);
            v.From.UseMnemonic = false;
            fromBar.Controls.Add(v.From);
            Button account = RfqButton(fromBar, "account");

            Panel left = new Panel();
            left.Name = "rfqLeft";
            left.Dock = DockStyle.Fill;
            FlowLayoutPanel filters = new FlowLayoutPanel();
            filters.Name = "rfqFilters";
            filters.Dock = DockStyle.Top;
            filters.AutoSize = true;
            filters.Padding = new Padding(4, 2, 4, 2);
            filters.WrapContents = true;
            v.Brand = new TextBox();
            v.Brand.Name = "rfqBrandFilter";
            v.Brand.Width = 170;
            // The brand filter starts out holding the draft's brands joined by ", ", so the first
            // view and the default ticking below both use the draft's brands.
            v.Brand.Text = string.Join(", ", draft.Brands.ToArray());
            v.Type = new ComboBox();
            v.Type.Name = "rfqTypeFilter";
            v.Type.DropDownStyle = ComboBoxStyle.DropDownList;
            v.Type.Width = 210;
            // The item order matters: fill passes SelectedIndex straight to RfqTypeMatches, and
            // index 0 is the entry that starts selected.
            v.Type.Items.AddRange(new object[]
            {
                RfqText.T("typeAll"), RfqText.T("typeMakers"),
                RfqText.T("typeAuthorized"), RfqText.T("typeResellers")
            });
            v.Type.SelectedIndex = 0;
            v.OnlyEmail = new CheckBox();
            v.OnlyEmail.Name = "rfqOnlyEmail";
            v.OnlyEmail.AutoSize = true;
            v.OnlyEmail.Text = RfqText.T("onlyEmail");
            v.OnlyEmail.Margin = new Padding(10, 6, 3, 3);
            filters.Controls.AddRange(new Control[]
            {
                RfqLabel("filterBrand"), v.Brand,
                RfqLabel("filterType"), v.Type, v.OnlyEmail
            });
            v.List = new RfqListView();
            v.List.Name = "rfqSuppliers";
            v.List.Dock = DockStyle.Fill;
            v.List.View = View.Details;
            v.List.CheckBoxes = true;
            v.List.FullRowSelect = true;
            v.List.GridLines = true;
            v.List.HideSelection = false;
            v.List.MultiSelect = true;
            // Column order must match the sub-item order built in fill, where the result column is
            // reached as SubItems[8], the ninth entry here.
            KeyValuePair<string, int>[] columns = new KeyValuePair<string, int>[]
            {
                new KeyValuePair<string, int>("company", 210),
                new KeyValuePair<string, int>("country", 70),
                new KeyValuePair<string, int>("type", ReadableFairDetails),
                new KeyValuePair<string, int>("brands", 110),
                new KeyValuePair<string, int>("email", 180),
                new KeyValuePair<string, int>("whatsapp", 115),
                new KeyValuePair<string, int>("wechat", 90),
                new KeyValuePair<string, int>("lastRequest", 125),
                new KeyValuePair<string, int>("result", ReadableFairResults)
            };
            foreach (KeyValuePair<string, int> c in columns)
                v.List.Columns.Add(RfqText.T(c.Key), c.Value);
            FlowLayoutPanel listButtons = new FlowLayoutPanel();
            listButtons.Name = "rfqListButtons";
            listButtons.Dock = DockStyle.Bottom;
            listButtons.AutoSize = true;
            listButtons.Padding = new Padding(2);
            listButtons.WrapContents = true;
            Button selectAll = RfqButton(listButtons, "selectAll");
            Button selectNone = RfqButton(listButtons, "selectNone");
            Button contacts = RfqButton(listButtons, "contacts");
            Button addSupplier = RfqButton(listButtons, "addSupplier");
            Button findContacts = RfqButton(listButtons, "findContacts");
            Button doNot = RfqButton(listButtons, "doNotContact");
            Button markQuoted = RfqButton(listButtons, "markQuoted");
            // WinForms lays out docked controls from the last one added to the first, so filters
            // and listButtons take their top and bottom strips before the list fills what is left;
            // adding the list last would let it cover them.
            left.Controls.Add(v.List);
            left.Controls.Add(listButtons);
            left.Controls.Add(filters);

            TableLayoutPanel right = new TableLayoutPanel();
            right.Name = "rfqRight";
            right.Dock = DockStyle.Right;
            right.Width = 420;
            right.ColumnCount = 2;
            right.RowCount = 6;
            right.Padding = new Padding(8, 4, 6, 4);
            right.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            right.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // Five auto-sized rows hold language, the two check boxes, the preview label and the
            // subject, and the sixth row takes all remaining height for the body.
            for (int i = 0; i < 5; i++)
                right.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            right.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            v.Language = new ComboBox();
            v.Language.Name = "rfqLanguage";
            v.Language.DropDownStyle = ComboBoxStyle.DropDownList;
            v.Language.Dock = DockStyle.Fill;
            v.Language.Items.AddRange(new object[]
            {
                RfqText.T("languageAuto"), "English", "Français",
                "Español", "Deutsch", "中文"
            });
            // The combo has one extra leading entry for automatic language, so store languages sit
            // one index higher: the entry at RfqMessage.Languages[2] is combo index 3, and a
            // stored value not in the array, such as "auto", gives -1 and selects index 0.
            int languageIndex = Array.IndexOf(RfqMessage.Languages, store.Language);
            v.Language.SelectedIndex = languageIndex < 0 ? 0 : languageIndex + 1;
            bool linksReady = RfqQuoteLinksAvailable();
            v.Excel = new CheckBox();
            v.Excel.Name = "rfqExcel";
            v.Excel.AutoSize = false;
            v.Excel.Dock = DockStyle.Fill;
            v.Excel.Height = 24;
            v.Excel.Text = RfqText.T("attachExcel");
            v.Excel.Checked = store.AttachExcel;
            v.QuoteLink = new CheckBox();
            v.QuoteLink.Name = "rfqQuoteLink";
            v.QuoteLink.AutoSize = false;
            v.QuoteLink.Dock = DockStyle.Fill;
            v.QuoteLink.Height = 40;
            v.QuoteLink.Text = RfqText.T("quoteLink");
            // The quote link box starts ticked only when the stored preference is on and links are
            // available; when they aren't, it is also disabled and gets the tooltip set below.
            v.QuoteLink.Checked = store.QuoteLink && linksReady;
            v.QuoteLink.Enabled = linksReady;
            v.PreviewLabel = new Label();
            v.PreviewLabel.Name = "rfqPreviewLabel";
            v.PreviewLabel.AutoSize = false;
            v.PreviewLabel.Dock = DockStyle.Fill;
            v.PreviewLabel.Height = 24;
            v.PreviewLabel.Margin = new Padding(3, 8, 3, 3);
            v.PreviewLabel.Font = new Font(Font, FontStyle.Bold);
            v.PreviewLabel.UseMnemonic = false;
            v.PreviewLabel.AutoEllipsis = true;
            v.Subject = new TextBox();
            v.Subject.Name = "rfqSubject";
            v.Subject.Dock = DockStyle.Fill;
            v.Subject.ReadOnly = true;
            v.Subject.BackColor = SystemColors.Window;
            v.Body = new TextBox();
            v.Body.Name = "rfqBody";
            v.Body.Dock = DockStyle.Fill;
            v.Body.ReadOnly = true;
            v.Body.Multiline = true;
            v.Body.ScrollBars = ScrollBars.Vertical;
            v.Body.BackColor = SystemColors.Window;
            v.Body.Font = new Font("Consolas", 9f);
            right.Controls.Add(RfqLabel("language"), 0, 0);
            right.Controls.Add(v.Language, 1, 0);
            right.Controls.Add(v.Excel, 0, 1);
            right.SetColumnSpan(v.Excel, 2);
            right.Controls.Add(v.QuoteLink, 0, 2);
            right.SetColumnSpan(v.QuoteLink, 2);
            right.Controls.Add(v.PreviewLabel, 0, 3);
            right.SetColumnSpan(v.PreviewLabel, 2);
            right.Controls.Add(v.Subject, 0, 4);
            right.SetColumnSpan(v.Subject, 2);
            right.Controls.Add(v.Body, 0, 5);
            right.SetColumnSpan(v.Body, 2);

            ToolTip hints = new ToolTip();
            if (!v.QuoteLink.Enabled)
                hints.SetToolTip(v.QuoteLink, RfqText.T("quoteLinkOff"));

            Panel bottom = new Panel();
            bottom.Name = "rfqBottom";
            bottom.Dock = DockStyle.Bottom;
            bottom.Height = 52;
            bottom.Padding = new Padding(6, 4, 6, 6);
            FlowLayoutPanel actions = new FlowLayoutPanel();
            actions.Name = "rfqActions";
            actions.Dock = DockStyle.Right;
            actions.AutoSize = true;
            actions.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            actions.FlowDirection = FlowDirection.RightToLeft;
            actions.WrapContents = false;
            // The flow runs right to left, so Close ends up rightmost, followed by the hidden
            // Cancel, then Chat, with Send furthest left.
            v.Close = RfqButton(actions, "close");
            v.Close.DialogResult = DialogResult.Cancel;
            // Close carries DialogResult.Cancel and is the form's CancelButton, so pressing Escape
            // closes the window the same way.
            form.CancelButton = v.Close;
            v.Cancel = RfqButton(actions, "cancel");
            v.Cancel.Visible = false;
            v.Chat = RfqButton(actions, "chat");
            v.Send = RfqButton(actions, "sendEmails");
            v.Send.Font = new Font(Font, FontStyle.Bold);
            Panel status = new Panel();
            status.Dock = DockStyle.Fill;
            v.Summary = TextAccessController.Content(new Label());
            v.Summary.Name = "rfqSummary";
            v.Summary.Dock = DockStyle.Fill;
            v.Summary.AutoSize = false;
            v.Summary.TextAlign = ContentAlignment.MiddleLeft;
            v.Summary.UseMnemonic = false;
            v.Summary.AutoEllipsis = true;
            v.Progress = new ProgressBar();
            v.Progress.Name = "rfqProgress";
            v.Progress.Dock = DockStyle.Bottom;
            v.Progress.Height = 12;
            v.Progress.Visible = false;
            status.Controls.Add(v.Summary);
            status.Controls.Add(v.Progress);
            bottom.Controls.Add(status);
            bottom.Controls.Add(actions);
            // As with the left panel, the Fill panel is added first so that fromBar, bottom and
            // right claim their edges before it takes the rest.
            form.Controls.Add(left);
            form.Controls.Add(right);
            form.Controls.Add(bottom);
            form.Controls.Add(fromBar);
            // These controls are grouped in v.Locked so code holding v can handle them together;
            // the list itself and the Send, Chat and Cancel buttons are not in the group.
            v.Locked.AddRange(new Control[] { account, filters, listButtons,
                v.Language, v.Excel, v.QuoteLink });

            // The check boxes have AutoSize off, so their heights are recomputed from the wrapped
            // text: the wrap width is the right panel's inner width less 30, but never below
            // ReadableFairDetails, and each height is the measured text plus 8; the footer keeps
            // at least 48 pixels.
            Action heights = delegate
            {
                int wrap = Math.Max(ReadableFairDetails,
                    right.ClientSize.Width - right.Padding.Horizontal - 30);
                foreach (CheckBox box in new CheckBox[] { v.Excel, v.QuoteLink })
                    box.Height = TextRenderer.MeasureText(box.Text, box.Font,
                        new Size(wrap, 0), TextFormatFlags.WordBreak).Height + 8;
                bottom.Height = Math.Max(48,
                    actions.PreferredSize.Height + bottom.Padding.Vertical + 4);
            };
            // Runs on Load and whenever the right panel resizes, because a narrower panel wraps
            // the labels onto more lines.
            form.Load += delegate { heights(); };
            right.SizeChanged += delegate { heights(); };

            // The account is reloaded from ims.Folder on every call and the load error is ignored;
            // the line reads "From: Name <email> · host", or only the email when the display name
            // is empty, and turns red when there is no account.
            Action refreshFrom = delegate
            {
                string error;
                MailAccount account = MailAccountStore.Load(ims.Folder, out error);
                v.From.Text = account == null ? RfqText.T("noAccount")
                    : RfqText.T("from") + ": " + (account.DisplayName.Length > 0
                        ? account.DisplayName + " <" + account.Email + ">" : account.Email)
                        + "  ·  " + account.SmtpHost;
                v.From.ForeColor = account == null ? RfqRed : SystemColors.ControlText;
            };
            // For example, with five ticked rows of which three have an email, one has only
            // WhatsApp and one has nothing, the summary gets 5, 3 and 1; Send is enabled because 3
            // is above zero, and Chat is enabled because one row has a chat handle.
            Action summary = delegate
            {
                List<RfqSupplier> ticked = RfqVisibleTicked(v, store);
                int sendable = ticked.Count(delegate (RfqSupplier s) { return s.Email.Length > 0; });
                int waiting = ticked.Count(delegate (RfqSupplier s)
                    { return s.Email.Length == 0 && (s.WhatsApp.Length > 0 || s.WeChat.Length > 0); });
                v.Summary.Text = RfqText.F("summary", ticked.Count, sendable, waiting);
                v.Send.Enabled = !v.Busy && sendable > 0;
                v.Chat.Enabled = !v.Busy && ticked.Any(delegate (RfqSupplier s)
                    { return s.WhatsApp.Length > 0 || s.WeChat.Length > 0; });
            };
            Action preview = delegate
            {
                // A highlighted row takes precedence even if it is unticked or greyed; with no
                // highlight, the topmost ticked, contactable row is previewed.
                RfqSupplier focus = v.List.SelectedItems.Count > 0
                    ? store.FindSupplier((string)v.List.SelectedItems[0].Tag)
                    : RfqVisibleTicked(v, store).FirstOrDefault();
                if (focus == null)
                {
                    v.PreviewLabel.Text = RfqText.T("previewNone");
                    v.Subject.Text = "";
                    v.Body.Text = "";
                    return;
                }
                string error;
                // A missing account is replaced by an empty MailAccount, so a preview can still be
                // composed before any account is set up.
                MailAccount account = MailAccountStore.Load(ims.Folder, out error) ?? new MailAccount();
                RfqRequest request = RfqPreviewRequest(store, draft);
                // The language comes from the focused supplier's country together with the combo
                // choice; the link argument is a fixed text when the box is ticked and an empty
                // string otherwise.
                RfqMessageParts parts = RfqMessage.Compose(request, CompanyProfileStore.Load(ims),
                    account, focus, RfqMessage.LanguageFor(focus.Country, RfqChosenLanguage(v)),
                    v.Excel.Checked, v.QuoteLink.Checked ? "https://quotes.example/…" : "");
                v.PreviewLabel.Text = RfqText.F("preview", focus.Name);
                v.Subject.Text = parts.Subject;
                v.Body.Text = parts.Text;
            };
            Action fill = delegate
            {
                // Filling makes the ItemCheck and ItemChecked handlers ignore the checks set
                // below, and the finally block clears it even if building a row throws.
                v.Filling = true;
                try
                {
                    v.List.BeginUpdate();
                    v.List.Items.Clear();
                    // The sort puts suppliers who may be contacted first (false sorts before
                    // true), then those with an email before those without, then orders by name
                    // using the current culture and ignoring case.
                    foreach (RfqSupplier s in store.Suppliers.OrderBy(delegate (RfqSupplier x)
                        { return x.DoNotContact; }).ThenByDescending(delegate (RfqSupplier x)
                            { return x.Email.Length > 0; }).ThenBy(delegate (RfqSupplier x)
                                { return x.Name; }, StringComparer.CurrentCultureIgnoreCase))
                    {
                        if (!RfqBrandMatches(s.Brands, v.Brand.Text)
                            || !RfqTypeMatches(s.Roles, v.Type.SelectedIndex))
                            continue;
                        if (v.OnlyEmail.Checked && s.Email.Length == 0)
                            continue;
                        RfqSent last = store.LastSent(s.Key);
                        string result;
                        v.Results.TryGetValue(s.Key, out result);
                        ListViewItem item = new ListViewItem(new string[]
                        {
                            s.Name, s.Country, RfqRoleText(s.Roles), s.Brands,
                            s.Email, s.WhatsApp, s.WeChat,
                            last == null ? "" : RfqLastText(last), result ?? ""
                        });
                        item.Tag = s.Key;
                        // A row's tick comes from v.Ticked rather than from the old row, so ticks
                        // survive filter changes and refills, and keys of rows hidden by a filter
                        // stay in the set.
                        item.Checked = !s.DoNotContact && v.Ticked.Contains(s.Key);
                        // A refused supplier or a do-not-contact address greys the row, forces it
                        // unticked and shows the do-not-contact text in the result column,
                        // whatever v.Ticked holds.
                        if (s.DoNotContact || store.DoNotContactAddress(s.Email))
                        {
                            item.ForeColor = Color.Gray;
                            item.Checked = false;
                            item.SubItems[8].Text = RfqText.T("doNotContact");
                        }
                        v.List.Items.Add(item);
                    }
                }
                finally
                {
                    v.List.EndUpdate();
                    v.Filling = false;
                }
                summary();
                preview();
            };

            // Tick by default every non-refused supplier with an address whose
            // brands match, who has no request under this number yet and whose
            // address is not blocked.
            HashSet<string> blocked = store.BlockedAddresses(draft.Number);
            // Runs once while the form is built, before the first fill, so later filter changes
            // don't re-apply these defaults; blocked addresses are compared after trimming the
            // email.
            foreach (RfqSupplier s in store.Suppliers)
                if (!s.DoNotContact && s.Email.Length > 0
                    && RfqBrandMatches(s.Brands, v.Brand.Text)
                    && !store.HasRequest(s.Key, draft.Number)
                    && !blocked.Contains(s.Email.Trim()))
                    v.Ticked.Add(s.Key);

            v.List.ItemCheck += delegate (object sender, ItemCheckEventArgs e)
            {
                // Checks made before the window is shown (Ready still false) or during a refill
                // are ignored, so programmatic ticking never reaches v.Ticked.
                if (v.Filling || !v.Ready || e.Index < 0 || e.Index >= v.List.Items.Count)
                    return;
                RfqSupplier supplier = store.FindSupplier((string)v.List.Items[e.Index].Tag);
                // The change is vetoed by restoring the current value while sending, for unknown
                // or refused suppliers, and when ticking a do-not-contact address; unticking such
                // an address is still allowed.
                if (v.Busy || supplier == null || supplier.DoNotContact
                    || (e.NewValue == CheckState.Checked && store.DoNotContactAddress(supplier.Email)))
                {
                    e.NewValue = e.CurrentValue;
                    return;
                }
                if (e.NewValue == CheckState.Checked) v.Ticked.Add(supplier.Key);
                else v.Ticked.Remove(supplier.Key);
            };
            // ItemChecked fires after the new state is applied, so summary and preview see the
            // updated ticks.
            v.List.ItemChecked += delegate { if (!v.Filling && v.Ready) { summary(); preview(); } };
            v.List.SelectedIndexChanged += delegate { if (!v.Filling && v.Ready) preview(); };
            // The fill at the end of the build runs with Ready false; this second fill runs once
            // the window is visible and the handlers are active.
            form.Shown += delegate { v.Ready = true; fill(); };
            // Double-clicking a row does the same as the Contacts button, which edits the first
            // highlighted supplier.
            v.List.DoubleClick += delegate { contacts.PerformClick(); };
            v.Brand.TextChanged += delegate { fill(); };
            v.Type.SelectedIndexChanged += delegate { fill(); };
            v.OnlyEmail.CheckedChanged += delegate { fill(); };
            v.Language.SelectedIndexChanged += delegate
            {
                // The same offset-by-one mapping as RfqChosenLanguage, written into the store and
                // saved right away so the choice persists.
                store.Language = v.Language.SelectedIndex <= 0 ? "auto"
                    : RfqMessage.Languages[v.Language.SelectedIndex - 1];
                RfqGuarded(RfqSave);
                preview();
            };
            v.Excel.CheckedChanged += delegate { store.AttachExcel = v.Excel.Checked; RfqGuarded(RfqSave); preview(); };
            v.QuoteLink.CheckedChanged += delegate { store.QuoteLink = v.QuoteLink.Checked; RfqGuarded(RfqSave); preview(); };
            selectAll.Click += delegate
            {
                // Only rows the filters currently show are ticked; refused suppliers are skipped,
                // and a key with a do-not-contact address is added but fill still shows that row
                // unticked.
                foreach (ListViewItem item in v.List.Items)
                {
                    RfqSupplier s = store.FindSupplier((string)item.Tag);
                    if (s != null && !s.DoNotContact) v.Ticked.Add(s.Key);
                }
                fill();
            };
            selectNone.Click += delegate
            {
                // Only visible rows are unticked, so suppliers hidden by the filters keep their
                // ticks.
                foreach (ListViewItem item in v.List.Items)
                    v.Ticked.Remove((string)item.Tag);
                fill();
            };
            // Works from the highlighted rows, not the ticked ones, and drops rows whose supplier
            // can no longer be found.
            Func<List<RfqSupplier>> selected = delegate
            {
                return v.List.SelectedItems.Cast<ListViewItem>()
                    .Select(delegate (ListViewItem i) { return store.FindSupplier((string)i.Tag); })
                    .Where(delegate (RfqSupplier s) { return s != null; }).ToList();
            };
            contacts.Click += delegate { RfqGuarded(delegate
            {
                RfqSupplier one = selected().FirstOrDefault();
                // Only the first highlighted supplier is edited, and the list is refilled only
                // when the edit dialog returns true.
                if (one != null && RfqEditSupplier(form, one, false)) fill();
            }); };
            addSupplier.Click += delegate { RfqGuarded(delegate
            {
                RfqSupplier added = new RfqSupplier();
                // The new supplier starts with the current brand filter text, so it matches the
                // filter and appears in the refilled list; it is ticked only if the dialog left it
                // with an email and not refused.
                added.Brands = v.Brand.Text.Trim();
                if (!RfqEditSupplier(form, added, true)) return;
                if (added.Email.Length > 0 && !added.DoNotContact) v.Ticked.Add(added.Key);
                fill();
            }); };
            findContacts.Click += delegate { RfqGuarded(delegate
            {
                // Only highlighted suppliers with a website are searched, at most the first 50;
                // the callback ticks those that ended up with an email and refills.
                List<RfqSupplier> targets = selected()
                    .Where(delegate (RfqSupplier s) { return s.Website.Trim().Length > 0; })
                    .Take(50).ToList();
                if (targets.Count == 0) { Warn(RfqText.T("pickExhibitors")); return; }
                RfqFindAndReview(form, targets.Select(delegate (RfqSupplier s)
                    { return new RfqContactTarget { Supplier = s,
                        Exhibitor = new FairExhibitor { Name = s.Name,
                            Website = s.Website, Country = s.Country } }; }).ToList(),
                    delegate
                    {
                        foreach (RfqSupplier s in targets)
                            if (s.Email.Length > 0 && !s.DoNotContact) v.Ticked.Add(s.Key);
                        fill();
                    });
            }); };
            doNot.Click += delegate { RfqGuarded(delegate
            {
                List<RfqSupplier> targets = selected();
                if (targets.Count == 0) return;
                // The command toggles as a group: if every highlighted supplier is already refused
                // it clears the flag on all of them, otherwise it sets it on all; for example,
                // with three selected and two refused, all three become refused.
                bool set = !targets.All(delegate (RfqSupplier s) { return s.DoNotContact; });
                foreach (RfqSupplier s in targets)
                {
                    s.DoNotContact = set;
                    if (set) v.Ticked.Remove(s.Key);
                }
                RfqSave();
                fill();
            }); };
            markQuoted.Click += delegate { RfqGuarded(delegate
            {
                // For each highlighted supplier with an earlier send, a new record is appended
                // that copies the request, channel and address with status "quoted"; suppliers
                // never contacted are skipped.
                foreach (RfqSupplier s in selected())
                {
                    RfqSent last = store.LastSent(s.Key);
                    if (last == null) continue;
                    store.Sent.Add(new RfqSent { Request = last.Request, SupplierKey = s.Key,
                        Supplier = s.Name, Channel = last.Channel, Address = last.Address,
                        SentUtc = RfqStore.Utc(DateTime.UtcNow), Status = "quoted" });
                }
                RfqSave();
                fill();
            }); };
            account.Click += delegate { RfqGuarded(delegate
            {
                ShowRfqAccount(form);
                // The account window may change the sender, so the from line and the preview are
                // both refreshed afterwards.
                refreshFrom();
                preview();
            }); };
            v.Chat.Click += delegate { RfqGuarded(delegate
            {
                RfqShowChat(form, RfqVisibleTicked(v, store)
                    .Where(delegate (RfqSupplier s) { return s.WhatsApp.Length > 0
                        || s.WeChat.Length > 0; }).ToList(),
                    RfqChosenLanguage(v));
                fill();
            }); };
            // Only the flag is set and the button disabled; stopping is left to the code that
            // reads v.Cancelled.
            v.Cancel.Click += delegate { v.Cancelled = true; v.Cancel.Enabled = false; };
            v.Send.Click += delegate { RfqGuarded(delegate
            {
                // The send routine receives v and fill, giving it the shared flags, controls and a
                // way to refresh the rows.
                RfqSendEmails(form, v, fill);
            }); };
            form.FormClosing += delegate (object sender, FormClosingEventArgs e)
            {
                // While sending, the close request is cancelled and Cancelled is set, so the
                // window stays open until Busy clears and it is closed again.
                if (!v.Busy) return;
                v.Cancelled = true;
                e.Cancel = true;
            };
            // Both run before the form is returned, so the from line and the rows are in place
            // before the first paint.
            refreshFrom();
            fill();
            return form;
        }

        // The filtered roster rows the message will be prepared for.
        static List<RfqSupplier> RfqVisibleTicked(RfqSendView v, RfqStore store)
        {
            // Only rows present under the current filters count, in list order, and a ticked row
            // is dropped again if its supplier is missing, refused or has a do-not-contact
            // address.
            return v.List.Items.Cast<ListViewItem>().Where(delegate (ListViewItem i) { return i.Checked; })
                .Select(delegate (ListViewItem i) { return store.FindSupplier((string)i.Tag); })
                .Where(delegate (RfqSupplier s) { return s != null && !s.DoNotContact
                    && !store.DoNotContactAddress(s.Email); }).ToList();
        }

        // The chosen language name, or "auto" for per-country languages.
        static string RfqChosenLanguage(RfqSendView v)
        {
            // Combo index 0 means automatic per-country language, and index i maps to
            // RfqMessage.Languages[i - 1].
            return v.Language.SelectedIndex <= 0 ? "auto"
                : RfqMessage.Languages[v.Language.SelectedIndex - 1];
        }

        // The preview uses the chosen or next reference.
        static RfqRequest RfqPreviewRequest(RfqStore store, RfqRequest draft)
        {
            // When the draft has no number yet, the next number for the current UTC time is used,
            // so the preview shows a reference.
            return new RfqRequest { Number = draft.Number.Length > 0
                ? draft.Number : store.NextNumber(DateTime.UtcNow),
                DeliverTo = draft.DeliverTo, ReplyBy = draft.ReplyBy,
                Notes = draft.Notes, Lines = draft.Lines };
        }

        static string RfqLastText(RfqSent last)
        {
            DateTime when;
            // SentUtc is parsed as invariant UTC and shown in local time as day and short month;
            // an unparsable value gives an empty date.
            string date = DateTime.TryParse(last.SentUtc, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal
                    | DateTimeStyles.AssumeUniversal, out when)
                ? when.ToLocalTime().ToString("d MMM", CultureInfo.CurrentCulture) : "";
            // The four known statuses map to their own texts, and any other value, including null,
            // is shown as failed.
            string state = last.Status == "sent" ? RfqText.T("statusSent")
                : last.Status == "opened" ? RfqText.T("statusOpened")
                : last.Status == "quoted" ? RfqText.T("statusQuoted")
                : last.Status == "uncertain" ? RfqText.T("statusUncertain")
                : RfqText.T("statusFailed");
            // With an empty date, Trim removes the leading space, so the text starts with the
            // request number.
            return (date + " " + last.Request + " · " + state).Trim();
        }
    }
}
