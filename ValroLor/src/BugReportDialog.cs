/*
 * Shows a support form with one of two layouts. Without a crash summary, the user can pick a PNG
 * or JPEG screenshot, open the local error log and open an email draft. With a crash summary, the
 * form shows that summary read-only, offers a draft containing it and, when available, a
 * direct-send button. All outside work goes through the SupportHelpActions instance: choosing the
 * image, opening files or mailto links, composing with an attachment, and sending the crash. Pick,
 * UpdateFile and OpenDraft share the file, manualAttachment and status fields, so a failed
 * attachment turns later draft clicks into plain mailto drafts until the selection changes.
 */
using System;
using System.Linq;
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing;

namespace ValroLor {
    internal sealed class BugReportDialog : Form {
        private readonly SupportHelpActions actions;
        private readonly Label selected = new Label { Name = "selectedScreenshot", AutoSize = true, Dock = DockStyle.Fill };
        private readonly Label status = new Label { Name = "supportStatus", AutoSize = true, Dock = DockStyle.Fill, ForeColor = SystemColors.WindowText };
        private readonly Button remove;
        private readonly Button compose;
        /// <summary>
        /// Full path of the chosen screenshot, or null when there is none; Pick sets it only after
        /// the file exists and has an allowed extension.
        /// </summary>
        private string file;
        /// <summary>
        /// Set after the mail app fails to attach the screenshot, so the next OpenDraft opens a
        /// mailto draft without it; UpdateFile clears it.
        /// </summary>
        private bool manualAttachment;
        private readonly string crashSummary;

        /// <summary>
        /// Set true when a direct crash send starts and cleared on success or after a draft opens,
        /// so it stays true if the send failed and the user then leaves.
        /// </summary>
        internal bool RetryPending { get; private set; }

        internal BugReportDialog(SupportHelpActions actions) : this(actions, null) { }

        internal BugReportDialog(SupportHelpActions actions, string crashSummary) {
            this.actions = actions;
            this.crashSummary = crashSummary;
            Name = "bugReportDialog";
            Text = L.T("support.report");
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false; MaximizeBox = false; ShowInTaskbar = false;
            AutoScaleMode = AutoScaleMode.Font;
            MinimumSize = new System.Drawing.Size(440, 275);
            ClientSize = new System.Drawing.Size(555, 245);
            var grid = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(12), ColumnCount = 1, RowCount = 6 };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // Row 4 holds the status label and takes all spare height; the other five rows size to
            // their content.
            foreach (int r in Enumerable.Range(0, 6)) grid.RowStyles.Add(new RowStyle(r == 4 ? SizeType.Percent : SizeType.AutoSize, r == 4 ? 100 : 0));
            var intro = new Label { AutoSize = true, Dock = DockStyle.Fill, Text = L.F("support.intro", "support@helpdesk.example") };
            var attach = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true };
            var choose = Button("chooseImage", Pick);
            remove = Button("removeImage", () => { file = null; UpdateFile(); });
            attach.Controls.Add(choose); attach.Controls.Add(remove);
            var log = Button("viewLog", ViewLog);
            log.Anchor = AnchorStyles.Left;
            var actionsPanel = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.RightToLeft };
            Button close = Button("cancel", () => DialogResult = DialogResult.Cancel);
            close.DialogResult = DialogResult.Cancel;
            compose = Button("openDraft", OpenDraft);
            actionsPanel.Controls.Add(close); actionsPanel.Controls.Add(compose);
            grid.Controls.Add(intro, 0, 0);
            // Without a crash summary, the screenshot controls fill rows 1 to 3; with one, a
            // read-only preview spans those three rows instead.
            if (crashSummary == null) {
                grid.Controls.Add(attach, 0, 1); grid.Controls.Add(selected, 0, 2); grid.Controls.Add(log, 0, 3);
            } else {
                intro.Text = L.F("support.crashIntro", "support@helpdesk.example");
                var preview = new TextBox { Name = "crashReportPreview", Text = crashSummary, ReadOnly = true, Multiline = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, MinimumSize = new Size(0, 105) };
                grid.Controls.Add(preview, 0, 1); grid.SetRowSpan(preview, 3);
                string packet;
                // The direct-send button is added only when a send delegate exists and CrashPacket
                // returns non-null; the form then grows to fit the packet text placed in the
                // intro.
                if (actions.DirectCrash != null && DesktopDiagnostics.CrashPacket(crashSummary, out packet) != null) {
                    MinimumSize = new Size(470, 390); ClientSize = new Size(625, 380);
                    intro.Text = DiagnosticText.Preview + "\r\n" + packet;
                    // When L.Cur is 6, the form lays out right to left, but the preview stays left
                    // to right.
                    if (L.Cur == 6) { RightToLeft = RightToLeft.Yes; RightToLeftLayout = true; preview.RightToLeft = RightToLeft.No; }
                    var send = new Button { AutoSize = true, Name = "sendCrashDirect", Text = DiagnosticText.Direct, UseMnemonic = false };
                    bool sending = false;
                    // While a send is in flight, closes started by the user are cancelled; closes
                    // for other reasons still go ahead.
                    FormClosing += (sender, e) => { if (sending && e.CloseReason == CloseReason.UserClosing) e.Cancel = true; };
                    send.Click += async (sender, e) => {
                        // Disabling all three buttons stops a second send and stops a draft or
                        // cancel from racing the running one.
                        sending = true; send.Enabled = compose.Enabled = close.Enabled = false; RetryPending = true;
                        // Any exception from the delegate counts as a failed send;
                        // ConfigureAwait(true) resumes on the UI thread so the controls below can
                        // be touched.
                        bool sent = false; try { sent = await actions.DirectCrash(crashSummary).ConfigureAwait(true); } catch (Exception) { }
                        sending = false;
                        // The form may have been disposed during the await, in which case nothing
                        // more is updated.
                        if (IsDisposed) return;
                        if (sent) { RetryPending = false; DialogResult = DialogResult.OK; Close(); return; }
                        // On failure the buttons come back so the user can retry or fall back to
                        // the draft, while RetryPending stays true.
                        send.Enabled = compose.Enabled = close.Enabled = true;
                        status.Text = DiagnosticText.Failed;
                    };
                    actionsPanel.Controls.Add(send);
                }
                // In crash mode these controls were never added to the grid, so they are disposed
                // here.
                attach.Dispose(); log.Dispose();
            }
            grid.Controls.Add(status, 0, 4); grid.Controls.Add(actionsPanel, 0, 5);
            Controls.Add(grid); CancelButton = close; AcceptButton = compose;
            // Caps label widths at the grid's client width minus 33 pixels, never below 100, so
            // long texts wrap instead of widening the form.
            Resize += (s, e) => {
                var width = Math.Max(100, grid.ClientSize.Width - 33);
                intro.MaximumSize = selected.MaximumSize = status.MaximumSize = new Size(width, 0);
            };
            // Applies the same cap once before any resize happens; with a client width of 555 that
            // gives 522, or 592 after the crash layout widened it to 625.
            intro.MaximumSize = selected.MaximumSize = status.MaximumSize = new Size(ClientSize.Width - 33, 0);
            // Only the screenshot layout shows the selected label and remove button, so their
            // first state is set only there.
            if (crashSummary == null) UpdateFile();
        }

        /// <summary>
        /// Names each button support-&lt;key&gt; and takes its text from the support.&lt;key&gt;
        /// entry; UseMnemonic is off so an ampersand in a translation shows literally.
        /// </summary>
        private static Button Button(string key, Action click) {
            var button = new Button { Name = "support-" + key, AutoSize = true, Text = L.T("support." + key), UseMnemonic = false, Padding = new Padding(4, 2, 4, 2) };
            button.Click += (sender, e) => click();
            return button;
        }

        /// <summary>
        /// An empty choice is ignored. A missing file, or any extension other than .png, .jpg or
        /// .jpeg in any case, shows an error and keeps the previous selection: shot.JPG is accepted
        /// but shot.gif is not.
        /// </summary>
        private void Pick() {
            string chosen = actions.ChooseImage(this);
            if (string.IsNullOrEmpty(chosen)) return;
            string extension = System.IO.Path.GetExtension(chosen);
            if (!System.IO.File.Exists(chosen) || !new[] { ".png", ".jpg", ".jpeg" }.Contains(extension, StringComparer.OrdinalIgnoreCase)) {
                status.Text = L.T("support.invalidImage"); return;
            }
            file = System.IO.Path.GetFullPath(chosen); UpdateFile();
        }

        /// <summary>
        /// Undoes the manual-attachment fallback along with refreshing the display, so any new
        /// selection or removal tries attaching again.
        /// </summary>
        private void UpdateFile() {
            manualAttachment = false; status.Text = ""; remove.Enabled = file != null;
            selected.Text = file == null ? L.T("support.noImage") : System.IO.Path.GetFileName(file);
            compose.Text = L.T("support.openDraft");
        }

        /// <summary>
        /// A missing log, or a launch that throws, only sets the status text.
        /// </summary>
        private void ViewLog() {
            string path = ErrorLog.FilePath;
            if (!System.IO.File.Exists(path)) { status.Text = L.T("support.noLog"); return; }
            try { actions.Open(path); }
            catch (Win32Exception) { status.Text = L.T("support.openFailed"); }
            catch (InvalidOperationException) { status.Text = L.T("support.openFailed"); }
        }

        /// <summary>
        /// With a screenshot and no earlier failure, composes through actions.Compose. A result of
        /// 1 leaves the dialog open, 0 closes it, and any other value switches to manual
        /// attachment, including uint.MaxValue, which is set when the native library cannot be
        /// loaded. Otherwise it opens a mailto link with an escaped subject and body.
        /// </summary>
        private void OpenDraft() {
            string subject = L.T("support.report") + " – Fabrikam Apps " + Application.ProductVersion;
            string body = crashSummary ?? L.T("support.template");
            try {
                if (file != null && !manualAttachment) {
                    // The file can have been moved or deleted since it was picked.
                    if (!System.IO.File.Exists(file)) { status.Text = L.T("support.invalidImage"); return; }
                    uint result;
                    try { result = actions.Compose(Handle, subject, body, file); }
                    catch (DllNotFoundException) { result = uint.MaxValue; }
                    catch (EntryPointNotFoundException) { result = uint.MaxValue; }
                    catch (BadImageFormatException) { result = uint.MaxValue; }
                    if (result == 1) return;
                    if (result != 0) {
                        manualAttachment = true;
                        status.Text = L.T("support.manual") + " " + System.IO.Path.GetFileName(file);
                        compose.Text = L.T("support.plainDraft"); return;
                    }
                } else actions.Open("mailto:support@helpdesk.example?subject=" + Uri.EscapeDataString(subject) + "&body=" + Uri.EscapeDataString(body));
                // Reached after a compose result of 0 or a mailto launch; setting DialogResult
                // closes the form.
                RetryPending = false; DialogResult = DialogResult.OK;
            } catch(Win32Exception) { status.Text = L.T("support.openFailed"); } catch(InvalidOperationException) { status.Text = L.T("support.openFailed"); }
        }
    }
}
