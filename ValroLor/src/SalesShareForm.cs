/*
 * Lets a user send one sales document, of type QUO, PRO or FAC, to a customer, either as a mail
 * draft with a PDF attached or as a WhatsApp chat with the PDF copied to the clipboard.
 * SalesShareForm collects and checks the recipient and an optional approval link. It calls
 * SalesSharePdf.Create to render the document's HTML print to PDF in a hidden WebView2. Access is
 * checked with Allowed before rendering, after each await and before each external action. A
 * change in plan or employee rights clears the fields and closes the form.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net.Mail;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ValroLor
{
    internal sealed class SalesShareForm : Form
    {
        private readonly ImsStore ims;
        private readonly ImsDoc document;
        private readonly TextBox email = new TextBox { Name = "shareEmail", Dock = DockStyle.Fill };
        private readonly TextBox phone = new TextBox { Name = "sharePhone", Dock = DockStyle.Fill };
        private readonly CheckBox includeLink = new CheckBox { Name = "shareLink", AutoSize = true };
        private readonly Button mail = new Button { Name = "shareEmailDraft", AutoSize = true };
        private readonly Button chat = new Button { Name = "shareWhatsApp", AutoSize = true };
        private readonly Button folder = new Button { Name = "shareFolder", AutoSize = true, Enabled = false };
        private readonly Label status = new Label { Name = "shareStatus", Dock = DockStyle.Fill, AutoEllipsis = true };
        private bool busy, closing, linkAvailable;
        private string pdf, prefilledEmail;

        /// <summary>
        /// Prepare calls these four delegates rather than the implementations directly, so
        /// assigning them changes how the PDF is made and how the draft, clipboard and chat are
        /// opened.
        /// </summary>
        internal Func<Control, ImsStore, ImsDoc, Action, Task<string>> CreatePdf = SalesSharePdf.Create;
        internal Func<IntPtr, string, string, string, string, uint> OpenMailDraft = SupportMailDraft.WithAttachment;
        internal Action<string> CopyFile = file => { StringCollection paths = new StringCollection { file }; Clipboard.SetFileDropList(paths); };
        internal Action<string> OpenChat = url => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });

        internal static bool Allowed(ImsStore inventory, ImsDoc doc)
        {
            // The document must have a number, one of the three shareable types, and still be
            // present in the loaded store's Docs. A null store or null document returns false
            // before any access check runs.
            if (inventory == null || !inventory.Loaded || doc == null || String.IsNullOrWhiteSpace(doc.No) ||
                (doc.Type != "QUO" && doc.Type != "PRO" && doc.Type != "FAC") ||
                !inventory.Docs.Contains(doc))
                return false;
            // All four rights are required, so losing any one of them makes Allowed false.
            return PlanAccess.Has("sales") && EmployeeAccess.Has("data.read") &&
                EmployeeAccess.Has("sales.read") && EmployeeAccess.Has("data.export");
        }

        internal SalesShareForm(ImsStore inventory, ImsDoc doc)
        {
            ims = inventory;
            document = doc;
            // Runs before any control is built, so a caller without access gets
            // UnauthorizedAccessException instead of a half-built form.
            RequireAccess();
            SalesShareText.Register();
            Name = "salesShareForm";
            Text = L.T("share.title") + " — " + doc.No;
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(650, 410);
            MinimumSize = new Size(480, 400);
            TableLayoutPanel layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(14),
                ColumnCount = 1,
                RowCount = 10
            };
            // Rows 0–7 size to their content, row 8 (the status label) takes all remaining height,
            // and row 9 holds the folder and close buttons.
            for (int i = 0; i < 8; i++) layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            Controls.Add(layout);
            layout.Controls.Add(new Label { AutoSize = true, Text = L.T("share.recipient") + " — " + doc.CustName }, 0, 0);
            layout.Controls.Add(new Label { AutoSize = true, Text = L.T("share.email") }, 0, 1);
            layout.Controls.Add(email, 0, 2);
            layout.Controls.Add(new Label { AutoSize = true, Text = L.T("share.phone") }, 0, 3);
            layout.Controls.Add(phone, 0, 4);
            includeLink.Text = L.T("share.link");
            // If reading the approval record fails with IOException or InvalidDataException, the
            // message goes to the status label and linkAvailable stays false, which leaves the
            // link box unchecked and disabled.
            try { linkAvailable = ApprovalLink() != ""; }
            catch (IOException ex) { status.Text = ex.Message; }
            catch (InvalidDataException ex) { status.Text = ex.Message; }
            includeLink.Checked = includeLink.Enabled = linkAvailable;
            layout.Controls.Add(includeLink, 0, 5);
            mail.Text = L.T("share.draft"); chat.Text = L.T("share.chat"); folder.Text = L.T("share.folder");
            FlowLayoutPanel actions = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill };
            actions.Controls.Add(mail); actions.Controls.Add(chat); layout.Controls.Add(actions, 0, 6);
            layout.Controls.Add(new Label { Text = L.T("share.paste"), AutoSize = true,
                MaximumSize = new Size(550, 0) }, 0, 7);
            layout.Controls.Add(status, 0, 8);
            FlowLayoutPanel bottom = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill };
            Button close = new Button { Name = "shareClose", Text = L.T("share.closed"), DialogResult = DialogResult.Cancel, AutoSize = true };
            bottom.Controls.Add(folder); bottom.Controls.Add(close); layout.Controls.Add(bottom, 0, 9);
            CancelButton = close;
            phone.Text = doc.CustPhone;
            ImsCustomer customer;
            // The email is prefilled only when customer data may be read and the customer exists
            // and is not archived. prefilledEmail records this so AccessChanged can close the form
            // if customer read access is later lost.
            if (CanReadCustomer() && ims.Customers.TryGetValue(doc.CustomerId, out customer) &&
                !ims.IsCustomerArchived(customer.Id))
                email.Text = prefilledEmail = customer.Email ?? "";
            mail.Click += (sender, args) => Prepare(false);
            chat.Click += (sender, args) => Prepare(true);
            // The folder button stays disabled until a PDF has been generated. On click it
            // rechecks access and the file, then asks Explorer to open the folder with the PDF
            // selected; any failure is shown in the status label.
            folder.Click += (sender, args) => { if (Allowed(ims, document) && File.Exists(pdf)) try {
                    Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + pdf + "\"")
                    { UseShellExecute = true });
                } catch (Exception ex) { status.Text = ex.Message; } };
            // These are static events, so the form unsubscribes in Dispose; otherwise the events
            // would keep referencing a closed form.
            EmployeeAccess.Changed += AccessChanged;
            PlanAccess.Changed += AccessChanged;
        }

        private bool CanReadCustomer() { return PlanAccess.Has("customers") && EmployeeAccess.Has("customers.read"); }

        private void RequireAccess()
        {
            if (closing || IsDisposed || !Allowed(ims, document))
                throw new UnauthorizedAccessException(L.T("share.title"));
        }

        private void AccessChanged(object sender, EventArgs args)
        {
            if (IsDisposed || closing) return;
            // Events may arrive on another thread, so the handler re-posts itself to the UI
            // thread, and only once a window handle exists to post to.
            if (InvokeRequired) { if (IsHandleCreated) BeginInvoke(new Action(() => AccessChanged(null, EventArgs.Empty))); return; }
            // Clears what the user entered and closes the form when the document is no longer
            // allowed, or when the email came from the customer record and customer read rights
            // are gone. Setting closing first stops Prepare from writing to the controls
            // afterwards.
            if (!Allowed(ims, document) || (!String.IsNullOrEmpty(prefilledEmail) && !CanReadCustomer()))
            { email.Clear(); phone.Clear(); status.Text = ""; includeLink.Checked = false; closing = true; Close(); }
        }

        private string ApprovalLink()
        {
            // Returns an empty string unless the record is open, has an expiresAt that parses as a
            // round-trip timestamp lying in the future, and still matches the current document
            // snapshot; only then is the link built.
            if (!CustomerQuoteSnapshot.Eligible(ims, document)) return "";
            CustomerQuoteStore store = new CustomerQuoteStore(ims);
            Dictionary<string, object> record = store.Record(document.No);
            DateTime expires;
            if (SupplierDeskJson.Text(record, "state") != "open" || !DateTime.TryParse(SupplierDeskJson.Text(record,
                "expiresAt"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out expires) ||
                expires.ToUniversalTime() <= DateTime.UtcNow ||
                !CustomerQuoteSnapshot.Matches(ims, document, store.WorkspaceId(false), record))
                return "";
            return store.Link(document.No);
        }

        private static string PhoneNumber(string value)
        {
            // Example: "00 33 (6) 12-34-56-78" loses its spaces, brackets, dots and hyphens to
            // give "0033612345678", then the leading 00 becomes "+", giving "+33612345678". The
            // pattern then requires a "+", a nonzero first digit and 7 to 15 digits in all.
            string number = Regex.Replace(value.Trim(), "[ ()\\.\\-]", "");
            if (number.StartsWith("00", StringComparison.Ordinal)) number = "+" + number.Substring(2);
            if (!Regex.IsMatch(number, "^\\+[1-9][0-9]{6,14}$")) throw new FormatException(L.T("share.badPhone"));
            return number;
        }

        private static string EmailAddress(string value)
        {
            string address = value.Trim();
            // The parsed address must equal the trimmed input, so forms such as a display name
            // with angle brackets are rejected. CR, LF, comma and semicolon are refused so that
            // only one recipient can be given.
            try { if (new MailAddress(address).Address == address && address.IndexOfAny(new[] { '\r', '\n', ',', ';' }) < 0)
                return address; }
            catch (FormatException) { }
            throw new FormatException(L.T("share.badEmail"));
        }

        private async void Prepare(bool whatsApp)
        {
            // The busy flag and the disabled inputs keep a second click from starting another
            // render while one is awaiting.
            if (busy) return;
            busy = true; mail.Enabled = chat.Enabled = email.Enabled = phone.Enabled = includeLink.Enabled = false;
            try
            {
                RequireAccess();
                string recipient = whatsApp ? PhoneNumber(phone.Text) : EmailAddress(email.Text);
                status.Text = L.T("share.generating");
                // RequireAccess is passed in so Create can abort between its own awaits; it is
                // called again here because rights may have changed during the render.
                pdf = await CreatePdf(this, ims, document, RequireAccess);
                RequireAccess();
                if (!File.Exists(pdf)) throw new IOException(L.T("share.renderError"));
                folder.Enabled = true;
                string file = Path.GetFileName(pdf);
                string language = SalesDocumentDetails.Decode(document.DocumentMetadata).Language;
                string typeName = language == "" ? SalesDocumentText.Get(document.Type) : SalesDocumentText.Get(document.Type, language);
                string subject = typeName + " " + document.No;
                // The link is fetched again at send time. If it has expired or no longer matches,
                // the link box is turned off and nothing is sent, so the user can decide whether
                // to send without a link.
                string link = includeLink.Checked ? ApprovalLink() : "";
                if (includeLink.Checked && link.Length == 0) { linkAvailable = false;
                    includeLink.Checked = false;
                    status.Text = L.T("share.oldLink"); return; }
                string body = subject + (link.Length == 0 ? "" : Environment.NewLine + link);
                if (whatsApp)
                {
                    // Access is checked again after the clipboard copy and before the chat is
                    // opened with the recipient and message.
                    CopyFile(pdf); RequireAccess();
                    OpenChat(RfqMessage.WhatsAppLink(recipient, body));
                    status.Text = file + Environment.NewLine + L.T("share.paste");
                    return;
                }
                uint result;
                // A missing mail library or entry point is mapped to 2, which falls into the
                // failure message. Only results 0 and 1 show the file name; any other result shows
                // the full PDF path so the user can attach it by hand.
                try { result = OpenMailDraft(Handle, recipient, subject, body, pdf); }
                catch (DllNotFoundException) { result = 2; }
                catch (EntryPointNotFoundException) { result = 2; }
                status.Text = result == 0 || result == 1 ? file : L.T("share.mailFailed") +
                    Environment.NewLine + pdf;
            }
            catch (Exception ex) { if (!closing && !IsDisposed) status.Text = ex.Message; }
            finally { busy = false; if (!closing && !IsDisposed) { mail.Enabled = chat.Enabled =
                    email.Enabled = phone.Enabled = true; includeLink.Enabled = Allowed(ims, document)
                    && linkAvailable; } }
        }

        protected override void Dispose(bool disposing)
        {
            // Set before the base dispose so that pending Prepare continuations and queued
            // AccessChanged calls see the form as closing.
            closing = true;
            if (disposing) { EmployeeAccess.Changed -= AccessChanged; PlanAccess.Changed -= AccessChanged; }
            base.Dispose(disposing);
        }
    }

    internal static class SalesSharePdf
    {
        /// <summary>
        /// Writes the HTML print, loads it in a 1×1 private WebView2 added to parent, prints it to
        /// a uniquely named PDF under the store's documents/share folder, and returns that path.
        /// The require callback is run at each stage and aborts by throwing.
        /// </summary>
        internal static async Task<string> Create(Control parent, ImsStore ims, ImsDoc doc, Action require)
        {
            require();
            string html = Path.GetFullPath(ImsPrint.Write(ims, doc, false));
            string folder = Path.Combine(ims.Folder, "documents", "share");
            Directory.CreateDirectory(folder);
            // Invalid file-name characters become underscores, for example "Q/12" becomes "Q_12".
            // The number is cut to 65 characters, and 10 hex characters from a new GUID keep
            // repeated shares from colliding.
            string safeNo = String.Join("_", doc.No.Split(Path.GetInvalidFileNameChars()));
            if (safeNo.Length > 65) safeNo = safeNo.Substring(0, 65);
            string path = Path.Combine(folder, "Document-" + safeNo + "-" +
                Guid.NewGuid().ToString("N").Substring(0, 10) + ".pdf");
            bool completed = false;
            WebView2 browser = new WebView2 { Width = 1, Height = 1, TabStop = false, AllowExternalDrop = false };
            try
            {
                browser.CreationProperties = new CoreWebView2CreationProperties
                {
                    UserDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "BrivaDor", "SalesPdf"), IsInPrivateModeEnabled = true
                };
                parent.Controls.Add(browser);
                await browser.EnsureCoreWebView2Async();
                require();
                CoreWebView2 core = browser.CoreWebView2;
                core.Settings.IsScriptEnabled = core.Settings.AreHostObjectsAllowed =
                    core.Settings.IsWebMessageEnabled = core.Settings.AreDefaultContextMenusEnabled = false;
                Uri uri = new Uri(html);
                // Navigation to any URI except the printed page is cancelled and new windows are
                // swallowed. Every resource request other than the page itself and data: URIs gets
                // a 403 response, so the render uses only the local file.
                core.NavigationStarting += (sender, e) => { if (!String.Equals(e.Uri, uri.AbsoluteUri,
                    StringComparison.Ordinal)) e.Cancel = true; };
                core.NewWindowRequested += (sender, e) => e.Handled = true;
                core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
                core.WebResourceRequested += (sender, e) => { if (!String.Equals(e.Request.Uri, uri.AbsoluteUri,
                    StringComparison.Ordinal) && !e.Request.Uri.StartsWith("data:",
                    StringComparison.OrdinalIgnoreCase))
                    e.Response = core.Environment.CreateWebResourceResponse(null, 403, "Forbidden", ""); };
                TaskCompletionSource<bool> loaded = new TaskCompletionSource<bool>();
                core.NavigationCompleted += (sender, e) => loaded.TrySetResult(e.IsSuccess);
                browser.Disposed += (sender, args) => loaded.TrySetCanceled();
                core.Navigate(uri.AbsoluteUri);
                // Waits at most 30 seconds for navigation. A timeout, a failed navigation or
                // disposal of the browser (which cancels the task) all end in an error.
                if (await Task.WhenAny(loaded.Task, Task.Delay(30000)) != loaded.Task ||
                    !await loaded.Task) throw new IOException(L.T("share.renderError"));
                require();
                CoreWebView2PrintSettings settings = core.Environment.CreatePrintSettings();
                settings.ShouldPrintBackgrounds = true;
                settings.ShouldPrintHeaderAndFooter = false;
                if (!await core.PrintToPdfAsync(path, settings)) throw new IOException(L.T("share.renderError"));
                require();
                using (FileStream stream = File.OpenRead(path))
                {
                    byte[] header = new byte[5];
                    // The first five bytes must be "%PDF-" before the file is treated as a
                    // finished PDF.
                    if (stream.Read(header, 0, 5) != 5 || Encoding.ASCII.GetString(header) != "%PDF-")
                        throw new IOException(L.T("share.renderError"));
                }
                completed = true;
                return path;
            }
            catch (WebView2RuntimeNotFoundException ex) { throw new IOException(L.T("share.renderError"), ex); }
            finally { browser.Dispose(); if (!completed && File.Exists(path)) File.Delete(path); }
        }
    }
}
