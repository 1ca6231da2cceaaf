/*
 * Builds the modal dialog for the outgoing mail account, prefilled from the stored account and
 * secret, or from the company profile's name when no display name is stored. Handlers read the
 * fields into a copy of the working account, validate it, and then look up the domain's mail
 * server, send a test message, save, or remove the stored account; the lookup and the test send
 * run on background workers. The captured `account` variable is shared state: detection and a
 * successful test replace it, and save compares against it to keep an already found sent folder.
 * Closing is refused while a test send is running.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ValroLor {
    partial class MainForm {
        /// <summary>The "your e-mail server" dialog.</summary>
        private Form RfqBuildAccountForm() {
            string storedSecret;
            // `existing` is kept apart from `account` because only a loaded account enables the
            // Remove button.
            MailAccount existing = MailAccountStore.Load(ims.Folder, out storedSecret);
            MailAccount account = existing ?? new MailAccount();
            // When no display name is stored, the company name is used. Any failure other than
            // out-of-memory is swallowed, so a missing or unreadable profile leaves the name empty
            // and does not stop the dialog.
            if (account.DisplayName.Length == 0) {
                try { account.DisplayName = CompanyProfileStore.Load(ims).Company; }
                catch (Exception ex) { if (ex is OutOfMemoryException) throw; }
            }
            Form form = new Form {
                Name = "rfqAccount", Text = RfqText.T("accountTitle"),
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.Sizable,
                Size = new Size(640, 600), MinimumSize = new Size(600, 560),
                ShowInTaskbar = false, MinimizeBox = false, MaximizeBox = false,
                Font = Font,
            };
            // There are four columns: auto-sized labels, a stretching field column, an auto-sized
            // column for the Detect button, and a fixed 90 px column that Detect also spans.
            TableLayoutPanel grid = new TableLayoutPanel {
                Name = "rfqAccountLayout", Dock = DockStyle.Fill, ColumnCount = 4,
                Padding = new Padding(10), AutoScroll = true,
            };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90f));

            // A maximum width of 590 with height 0 makes the label wrap at 590 px and grow
            // downward.
            Label intro = new Label {
                Text = RfqText.T("accountIntro"), AutoSize = true,
                MaximumSize = new Size(590, 0), Margin = new Padding(3, 3, 3, 10),
                UseMnemonic = false,
            };
            TextBox email = new TextBox { Name = "rfqEmail", Dock = DockStyle.Fill, Text = account.Email, MaxLength = 254 };
            Button detect = new Button {
                Name = "rfqDetect", Text = RfqText.T("detect"), AutoSize = true,
                FlatStyle = FlatStyle.System,
            };
            TextBox name = new TextBox {
                Name = "rfqName", Dock = DockStyle.Fill, Text = account.DisplayName, MaxLength = 120,
            };
            // The field is masked and prefilled with the stored secret, so saving without touching
            // it keeps the same password.
            TextBox pass = new TextBox {
                Name = "rfqPassword", Dock = DockStyle.Fill, UseSystemPasswordChar = true,
                Text = storedSecret, MaxLength = 256,
            };
            // The detection result is a live Label that the background lookup
            // writes into after the dialog has been built.
            Label detected = TextAccessController.Content(new Label {
                Name = "rfqDetected", AutoSize = true, MaximumSize = new Size(590, 0),
                Margin = new Padding(3, 4, 3, 8), UseMnemonic = false,
            });
            GroupBox group = new GroupBox {
                Name = "rfqServers", Text = RfqText.T("servers"), Dock = DockStyle.Fill,
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(8),
            };
            // There are six columns per server row: label, stretching host, "port" label, 60 px
            // port, "security" label and 100 px security box.
            TableLayoutPanel inner = new TableLayoutPanel {
                Dock = DockStyle.Top, AutoSize = true, ColumnCount = 6,
            };
            inner.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            inner.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            inner.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            inner.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 60f));
            inner.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            inner.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100f));
            TextBox smtpHost = new TextBox { Name = "rfqSmtpHost", Dock = DockStyle.Fill, Text = account.SmtpHost };
            // NumericUpDown throws if Value is set outside Minimum..Maximum, so the stored port
            // must lie in 1–65535.
            NumericUpDown smtpPort = new NumericUpDown {
                Name = "rfqSmtpPort", Minimum = 1, Maximum = 65535,
                Value = account.SmtpPort, Width = 60,
            };
            ComboBox security = new ComboBox {
                Name = "rfqSecurity", DropDownStyle = ComboBoxStyle.DropDownList, Width = 100,
            };
            // Item order is part of the mapping. Index 1 means StartTls and any other index means
            // Ssl, here, in `read` and in `applyPreset`.
            security.Items.AddRange(new object[] { "SSL/TLS", "STARTTLS" });
            security.SelectedIndex = account.SmtpSecurity == MailSecurity.StartTls ? 1 : 0;
            TextBox imapHost = new TextBox { Name = "rfqImapHost", Dock = DockStyle.Fill, Text = account.ImapHost };
            NumericUpDown imapPort = new NumericUpDown {
                Name = "rfqImapPort", Minimum = 1, Maximum = 65535,
                Value = account.ImapPort, Width = 60,
            };
            TextBox login = new TextBox { Name = "rfqLogin", Dock = DockStyle.Fill, Text = account.UserName };
            CheckBox saveSent = new CheckBox {
                Name = "rfqSaveSent", AutoSize = true, Text = RfqText.T("saveSent"),
                Checked = account.SaveSentCopy,
            };
            inner.Controls.Add(RfqLabel("smtpServer"), 0, 0);
            inner.Controls.Add(smtpHost, 1, 0);
            inner.Controls.Add(RfqLabel("port"), 2, 0);
            inner.Controls.Add(smtpPort, 3, 0);
            inner.Controls.Add(RfqLabel("security"), 4, 0);
            inner.Controls.Add(security, 5, 0);
            inner.Controls.Add(RfqLabel("imapServer"), 0, 1);
            inner.Controls.Add(imapHost, 1, 1);
            inner.Controls.Add(RfqLabel("port"), 2, 1);
            inner.Controls.Add(imapPort, 3, 1);
            // The login label, login box and sent-copy check each span all six columns on their
            // own row. The extra top margin separates them from the server rows.
            Label loginLabel = RfqLabel("loginName");
            loginLabel.Margin = new Padding(3, 8, 3, 0);
            inner.Controls.Add(loginLabel, 0, 2);
            inner.SetColumnSpan(loginLabel, 6);
            inner.Controls.Add(login, 0, 3);
            inner.SetColumnSpan(login, 6);
            inner.Controls.Add(saveSent, 0, 4);
            inner.SetColumnSpan(saveSent, 6);
            group.Controls.Add(inner);

            // This label receives both validation messages and test-send results.
            Label testResult = TextAccessController.Content(new Label {
                Name = "rfqTestResult", AutoSize = true, MaximumSize = new Size(590, 0),
                Margin = new Padding(3, 8, 3, 3), UseMnemonic = false,
            });
            grid.Controls.Add(intro, 0, 0);
            grid.SetColumnSpan(intro, 4);
            grid.Controls.Add(RfqLabel("yourEmail"), 0, 1);
            grid.Controls.Add(email, 1, 1);
            grid.Controls.Add(detect, 2, 1);
            grid.SetColumnSpan(detect, 2);
            grid.Controls.Add(detected, 0, 2);
            grid.SetColumnSpan(detected, 4);
            grid.Controls.Add(RfqLabel("yourName"), 0, 3);
            grid.Controls.Add(name, 1, 3);
            grid.SetColumnSpan(name, 3);
            grid.Controls.Add(RfqLabel("password"), 0, 4);
            grid.Controls.Add(pass, 1, 4);
            grid.SetColumnSpan(pass, 3);
            grid.Controls.Add(group, 0, 5);
            grid.SetColumnSpan(group, 4);
            grid.Controls.Add(testResult, 0, 6);
            grid.SetColumnSpan(testResult, 4);

            FlowLayoutPanel buttons = new FlowLayoutPanel {
                Name = "rfqAccountButtons", Dock = DockStyle.Bottom, AutoSize = true,
                FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(6),
            };
            // With right-to-left flow the first button added sits rightmost, so the order from
            // right to left is Cancel, Save, Test, Remove.
            Button cancel = RfqButton(buttons, "cancel");
            cancel.DialogResult = DialogResult.Cancel;
            form.CancelButton = cancel;
            Button save = RfqButton(buttons, "save");
            save.Font = new Font(Font, FontStyle.Bold);
            Button test = RfqButton(buttons, "testSend");
            Button remove = RfqButton(buttons, "removeAccount");
            remove.Enabled = existing != null;
            form.Controls.Add(grid);
            form.Controls.Add(buttons);

            // `busy` is true while a test send runs. It blocks a second test and closing the form.
            bool busy = false;
            // `read` starts from a copy of `account`, so values the form does not show, such as
            // SentFolder, carry over. Only the shown fields are replaced, with trimmed text.
            System.Func<MailAccount> read = () => {
                MailAccount a = account.Copy();
                a.Email = email.Text.Trim();
                a.DisplayName = name.Text.Trim();
                a.UserName = login.Text.Trim();
                a.SmtpHost = smtpHost.Text.Trim();
                a.SmtpPort = (int)smtpPort.Value;
                a.SmtpSecurity = security.SelectedIndex == 1 ? MailSecurity.StartTls : MailSecurity.Ssl;
                a.ImapHost = imapHost.Text.Trim();
                a.ImapPort = (int)imapPort.Value;
                // A sent copy is only kept when an IMAP host is given. For example, a ticked box
                // with an empty IMAP field yields false.
                a.SaveSentCopy = saveSent.Checked && a.ImapHost.Length > 0;
                // Another mailbox means its sent folder has to be found again.
                if (!string.Equals(a.ImapHost, account.ImapHost, StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(a.Email, account.Email, StringComparison.OrdinalIgnoreCase))
                    a.SentFolder = "";
                return a;
            };
            // `valid` checks the address shape first and then the SMTP host, writes the first
            // failure in red, and never checks IMAP.
            System.Func<MailAccount, bool> valid = a => {
                if (!MailPresets.LooksLikeAddress(a.Email)) {
                    testResult.ForeColor = RfqRed;
                    testResult.Text = RfqText.T("needEmail");
                    return false;
                }
                if (a.SmtpHost.Length == 0) {
                    testResult.ForeColor = RfqRed;
                    testResult.Text = RfqText.T("needServer");
                    return false;
                }
                return true;
            };
            // The domain's mail server is looked up from the address.
            bool detecting = false;
            // Both delegates are declared first because the lookup's completion handler calls
            // `applyPreset`. That delegate is assigned below, before any click or Leave event can
            // start a lookup.
            Action runDetect = null;
            System.Action<MailPreset> applyPreset = null;
            runDetect = () => {
                string address = email.Text.Trim();
                if (!MailPresets.LooksLikeAddress(address)) {
                    detected.ForeColor = RfqRed;
                    detected.Text = RfqText.T("needEmail");
                    return;
                }
                // The address is checked before the guard, so a bad address still gets a message
                // even while a lookup is running.
                if (detecting) return;
                detecting = true;
                detect.Enabled = false;
                detected.ForeColor = SystemColors.ControlText;
                detected.Text = RfqText.T("detecting");
                // DoWork uses only the captured address string and touches no controls. Created on
                // the UI thread, the worker raises RunWorkerCompleted back there, where the labels
                // are updated.
                BackgroundWorker lookup = new BackgroundWorker();
                lookup.DoWork += (s, e) => {
                    // The domain is the text after the first '@'; for name@domain it is "domain".
                    string domain = address.Substring(address.IndexOf('@') + 1);
                    e.Result = MailPresets.FromMx(MailPresets.LookupMx(domain));
                };
                lookup.RunWorkerCompleted += (s, e) => {
                    // The worker is disposed and the flag cleared before the disposed-form check,
                    // so a form closed mid-lookup still leaves them reset.
                    lookup.Dispose();
                    detecting = false;
                    if (form.IsDisposed) return;
                    detect.Enabled = true;
                    // A failed lookup shows the same "unknown" message as a lookup that found no
                    // preset.
                    if (e.Error != null) {
                        detected.ForeColor = Color.DarkGoldenrod;
                        detected.Text = RfqText.T("detectUnknown");
                        return;
                    }
                    RfqGuarded(() => applyPreset((MailPreset)e.Result));
                };
                lookup.RunWorkerAsync();
            };
            applyPreset = preset => {
                if (preset == null) {
                    detected.ForeColor = Color.DarkGoldenrod;
                    detected.Text = RfqText.T("detectUnknown");
                    return;
                }
                // A preset that cannot send shows its note as a text key and leaves all fields
                // untouched.
                if (!preset.CanSend) {
                    detected.ForeColor = RfqRed;
                    detected.Text = RfqText.T(preset.Note);
                    return;
                }
                // The preset is applied to the current field values and the result becomes
                // `account`. Later reads, the test and save then start from the merged values, and
                // the server fields are rewritten from it.
                MailAccount merged = preset.Apply(read());
                account = merged;
                smtpHost.Text = merged.SmtpHost;
                smtpPort.Value = merged.SmtpPort;
                security.SelectedIndex = merged.SmtpSecurity == MailSecurity.StartTls ? 1 : 0;
                imapHost.Text = merged.ImapHost;
                imapPort.Value = merged.ImapPort;
                saveSent.Checked = merged.SaveSentCopy;
                detected.ForeColor = RfqGreen;
                // The message is the preset name and SMTP host, with the preset's note on a second
                // line when it has one.
                detected.Text = RfqText.F("detected", preset.Name + " — " + preset.SmtpHost)
                    + (preset.Note.Length > 0 ? "\r\n" + RfqText.T(preset.Note) : "");
            };
            detect.Click += (s, e) => RfqGuarded(runDetect);
            // Leaving the address box detects automatically only while the SMTP host is empty, so
            // server settings the user typed are never overwritten here.
            email.Leave += (s, e) => {
                if (smtpHost.Text.Trim().Length == 0 && MailPresets.LooksLikeAddress(email.Text))
                    RfqGuarded(runDetect);
            };
            test.Click += (s, e) => RfqGuarded(() => {
                if (busy) return;
                MailAccount a = read();
                if (!valid(a)) return;
                busy = true;
                // Save is disabled with Test so the account cannot be saved while the test is
                // still using it.
                test.Enabled = save.Enabled = false;
                testResult.ForeColor = SystemColors.ControlText;
                testResult.Text = RfqText.T("testing");
                // The password and test texts are read on the UI thread before the worker starts,
                // because DoWork must not touch controls.
                string secret = pass.Text;
                string subject = RfqText.T("testSubject"), body = RfqText.T("testBody");
                BackgroundWorker worker = new BackgroundWorker();
                worker.DoWork += (sender, args) => {
                    // The worker gets a callback that reports whether the form has been disposed.
                    args.Result = RfqSender.Test(a, secret, subject, body, () => form.IsDisposed);
                };
                worker.RunWorkerCompleted += (sender, args) => {
                    worker.Dispose();
                    // `busy` is cleared before the disposed check, so the flag never stays set.
                    busy = false;
                    // The send can outlive the form.
                    if (form.IsDisposed) return;
                    test.Enabled = save.Enabled = true;
                    if (args.Error != null) {
                        testResult.ForeColor = RfqRed;
                        testResult.Text = args.Error.Message;
                        return;
                    }
                    RfqSendOutcome result = (RfqSendOutcome)args.Result;
                    if (!result.Sent) {
                        testResult.ForeColor = RfqRed;
                        testResult.Text = RfqFailureText(result.Failure, result.Detail);
                        return;
                    }
                    // A successful test makes the tested values the working account, and save
                    // later compares its SentFolder against this one.
                    account = a;
                    testResult.ForeColor = RfqGreen;
                    // On success the message names the address. It then names the sent folder when
                    // a copy was saved, or otherwise appends any detail text.
                    testResult.Text = RfqText.F("testOk", a.Email)
                        + (result.CopySaved ? " " + RfqText.F("doneCopies", a.SentFolder)
                           : (result.Detail.Length > 0 ? " " + result.Detail : ""));
                };
                worker.RunWorkerAsync();
            });
            // Save reads and validates like the test but does not send. It checks write access and
            // then stores the account together with the password field's text.
            save.Click += (s, e) => RfqGuarded(() => {
                MailAccount a = read();
                if (!valid(a)) return;
                // The sent folder found on the same server is kept.
                if (account.SentFolder.Length > 0 && a.SentFolder.Length == 0
                    && string.Equals(a.ImapHost, account.ImapHost, StringComparison.OrdinalIgnoreCase))
                    a.SentFolder = account.SentFolder;
                RfqRequireWrite();
                MailAccountStore.Save(ims.Folder, a, pass.Text);
                form.DialogResult = DialogResult.OK;
                form.Close();
            });
            // Only a Yes answer removes the stored account. The dialog then returns OK so the
            // caller reloads.
            remove.Click += (s, e) => RfqGuarded(() => {
                if (Quiet.Box(form, RfqText.T("removeAccountAsk"), "Contoso Tools",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    return;
                MailAccountStore.Remove(ims.Folder);
                form.DialogResult = DialogResult.OK;
                form.Close();
            });
            // The form stays open while a test send is running.
            form.FormClosing += (s, e) => { if (busy) e.Cancel = true; };
            return form;
        }
    }
}
