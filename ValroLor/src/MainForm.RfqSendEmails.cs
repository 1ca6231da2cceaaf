/*
 * Sends the current quote-request draft by email to the ticked suppliers and records how each send
 * went. RfqSendEmails blocks re-entry. RfqSendEmailsOnce then checks the account, lines and sender
 * name, and splits the ticked suppliers into targets and skipped. After confirmation it numbers
 * and saves the draft and hands a copy of the request to a BackgroundWorker. The worker may create
 * quote links, then composes and sends one message per target; each progress report is stored and
 * shown in the list, and completion shows a summary. RfqSendBusy locks the view around the run,
 * and the static helpers turn MailFailure kinds into text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;

namespace ValroLor
{
public partial class MainForm : Form
{
    // v.Confirming is the re-entrancy guard: a second click while the
    // confirmation or the send is under way does nothing.
    void RfqSendEmails(Form form, RfqSendView v, Action fill)
    {
        // Confirming is cleared as soon as RfqSendEmailsOnce returns, which is right after
        // RunWorkerAsync, so while the worker runs it is Busy, set by RfqSendBusy, that turns a
        // second click away.
        if (v.Busy || v.Confirming) return;
        v.Confirming = true;
        try { RfqSendEmailsOnce(form, v, fill); }
        finally { v.Confirming = false; }
    }

    void RfqSendEmailsOnce(Form form, RfqSendView v, Action fill)
    {
        RfqRequireWrite();
        RfqStore store = Rfq();
        RfqRequest req = store.Draft;
        string password;
        // Load returns null when no account is stored; the account form is then shown once and the
        // load retried, and a second null ends the send without a warning.
        MailAccount account = MailAccountStore.Load(ims.Folder, out password);
        if (account == null)
        {
            ShowRfqAccount(form);
            account = MailAccountStore.Load(ims.Folder, out password);
            if (account == null) return;
        }
        if (req.Lines.Count == 0) { Warn(RfqText.T("empty")); return; }
        CompanyProfile company = CompanyProfileStore.Load(ims);
        // The sender needs a name: the profile's company, where null counts as empty, or the
        // account's display name must be non-blank.
        if ((company.Company ?? "").Trim().Length == 0
                && account.DisplayName.Trim().Length == 0)
        {
            Warn(RfqText.T("needCompanyName"));
            return;
        }

        List<RfqSupplier> targets = new List<RfqSupplier>();
        List<string> skipped = new List<string>();
        Dictionary<string, string> claimed = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        HashSet<string> blocked = store.BlockedAddresses(req.Number);
        // Suppliers with an empty email are dropped here and appear in neither targets nor
        // skipped.
        foreach (RfqSupplier s in RfqVisibleTicked(v, store).Where(x => x.Email.Length > 0))
        {
            string address = s.Email.Trim();
            string prior;
            // A supplier that already holds this request number, or whose address is blocked for
            // it, is skipped rather than sent a second copy.
            if (store.HasRequest(s.Key, req.Number) || blocked.Contains(address))
            {
                skipped.Add(s.Name);
                v.Results[s.Key] = RfqText.T("alreadySent");
            }
            else if (claimed.TryGetValue(address, out prior))
            {
                skipped.Add(s.Name);
                v.Results[s.Key] = RfqText.F("sameAddress", prior);
            }
            else
            {
                claimed[address] = s.Name;
                // Each target is a copy holding a single email contact with the trimmed address,
                // so the worker never sees the supplier's other contacts.
                targets.Add(new RfqSupplier { Key = s.Key, Name = s.Name, Country = s.Country,
                    Contacts = new List<RfqContact> { new RfqContact { Kind = "email", Value = address } } });
            }
        }
        if (targets.Count == 0)
        {
            // fill redraws the view so the skip reasons just written into Results become visible.
            fill();
            Warn(skipped.Count > 0 ? RfqText.F("skipped", skipped.Count) : RfqText.T("noneTicked"));
            return;
        }
        // With 51 targets this warns and stops before any number is taken or message sent.
        if (targets.Count > 50) { Warn(RfqText.F("tooMany", (object)50)); return; }

        // Links are made only when the box is both ticked and enabled.
        bool links = v.QuoteLink.Checked && v.QuoteLink.Enabled;
        // Number before asking, so the confirmation names what will be sent.
        string number = store.NextNumber(DateTime.UtcNow);
        string prompt = RfqText.F("confirmSend", number, (object)targets.Count, account.Email);
        if (skipped.Count > 0) prompt += "\r\n\r\n" + RfqText.F("skipped", skipped.Count);
        if (links) prompt += "\r\n\r\n" + RfqText.T("linksNote");
        if (Quiet.Box(form, prompt, "Tellelio & Nordara Software", MessageBoxButtons.YesNo,
            MessageBoxIcon.Question, DialogResult.Yes) != DialogResult.Yes) return;
        // The number is taken and the draft saved only after Yes; answering No leaves the draft as
        // it was.
        store.Number(DateTime.UtcNow);
        RfqSave();
        form.Text = RfqText.F("sendTitle", req.Number);

        string language = RfqChosenLanguage(v);
        // The language and the Excel choice are read here on the UI thread, since the worker must
        // not touch controls.
        bool excel = v.Excel.Checked;
        RfqSendBusy(v, true, targets.Count);
        v.Summary.Text = links ? RfqText.T("linksMaking") : RfqText.F("sending", 1, targets.Count);

        BackgroundWorker worker = new BackgroundWorker { WorkerReportsProgress = true };
        // sent copies the draft and each of its lines, so the worker composes from fixed values
        // even if the draft changes during the send.
        RfqRequest sent = new RfqRequest
        {
            Number = req.Number, CreatedUtc = req.CreatedUtc, DeliverTo = req.DeliverTo,
            ReplyBy = req.ReplyBy, Notes = req.Notes, DeskId = req.DeskId,
            Lines = req.Lines.Select(l => new RfqLine { Brand = l.Brand, Reference = l.Reference, Name = l.Name, Unit = l.Unit, Qty = l.Qty }).ToList()
        };
        // linkFor and uploaded are written on the worker thread and read by the progress and
        // completion handlers on the UI thread.
        Dictionary<string, string> linkFor = new Dictionary<string, string>();
        string uploaded = "";
        worker.DoWork += (sender, e) =>
        {
            if (links)
                linkFor = RfqCreateQuoteLinks(sent, company, account, targets,
                    () => v.Cancelled, id => uploaded = id);
            List<RfqOutgoing> outgoing = targets.Select(s =>
            {
                string link;
                // A supplier without a link gets an empty string, and its message is composed
                // without one.
                linkFor.TryGetValue(s.Key, out link);
                return new RfqOutgoing
                {
                    Supplier = s, Email = s.Email,
                    Message = RfqMessage.Compose(sent, company, account, s,
                        RfqMessage.LanguageFor(s.Country, language), excel, link ?? "")
                };
            }).ToList();
            // The callback passes the outcome's index as the progress percentage and the outcome
            // as UserState; the full outcome list becomes e.Result.
            e.Result = RfqSender.Send(account, password, outgoing,
                (i, outcome) => worker.ReportProgress(i, outcome), () => v.Cancelled);
        };
        worker.ProgressChanged += (sender, e) =>
        {
            RfqSendOutcome o = (RfqSendOutcome)e.UserState;
            // Each outcome is recorded and saved as it arrives, so finished sends stay logged even
            // if the run fails later.
            RfqRecord(store, sent, o, linkFor);
            v.Results[o.Supplier.Key] = o.Sent ? RfqText.T("sentOk")
                : o.Failure == MailFailure.Uncertain ? RfqText.T("statusUncertain")
                : RfqText.F("notSent", RfqFailureShort(o));
            // ProgressPercentage is the zero-based index: after outcome 0 of 3 the bar reads 1 and
            // the summary says message 2 of 3, clamped to 3 at the end.
            v.Progress.Value = Math.Min(v.Progress.Maximum, e.ProgressPercentage + 1);
            v.Summary.Text = RfqText.F("sending",
                Math.Min(targets.Count, e.ProgressPercentage + 2), targets.Count);
            foreach (ListViewItem item in v.List.Items)
                if ((string)item.Tag == o.Supplier.Key)
                {
                    // Sub-item 8 is the result column, and rows are matched on the supplier key
                    // kept in Tag.
                    item.SubItems[8].Text = v.Results[o.Supplier.Key];
                    item.ForeColor = o.Sent ? RfqGreen : RfqRed;
                }
        };
        worker.RunWorkerCompleted += (sender, e) =>
        {
            worker.Dispose();
            // The view is unlocked before any message box, so the window is usable again even if
            // the summary fails.
            RfqSendBusy(v, false, 0);
            try
            {
                if (e.Error != null)
                {
                    MailException me = e.Error as MailException;
                    // A MailException gets its kind's text. Otherwise, if links were wanted and
                    // none came back, the error reads as a link failure, partial when an upload id
                    // exists. Any other error shows its own message.
                    string message = me != null ? RfqFailureText(me.Kind, me.Message)
                        : (links && linkFor.Count == 0)
                            ? (uploaded.Length > 0
                                ? RfqText.F("linksPartial", (object)e.Error.Message)
                                : RfqText.F("linksFailed", (object)e.Error.Message))
                            : e.Error.Message;
                    // Keep the record of an upload that has already happened.
                    if (uploaded.Length > 0 && store.Draft.Number == sent.Number)
                    {
                        store.Draft.DeskId = uploaded;
                        // A failed save here is ignored so the warning below is still shown.
                        try { RfqSave(false); }
                        catch (OutOfMemoryException) { throw; }
                        catch (Exception) { }
                    }
                    Warn(message);
                    fill();
                    return;
                }
                List<RfqSendOutcome> done = (List<RfqSendOutcome>)e.Result;
                if (uploaded.Length > 0 && store.Draft.Number == sent.Number)
                    store.Draft.DeskId = uploaded;
                if (account.SentFolder.Length > 0)
                    MailAccountStore.Save(ims.Folder, account, password);
                int okCount = done.Count(o => o.Sent);
                foreach (RfqSendOutcome o in done)
                    if (o.Sent || o.Failure == MailFailure.Uncertain) v.Ticked.Remove(o.Supplier.Key);
                if (okCount > 0) form.Tag = "sent";
                // If a per-outcome save already failed, no final save is attempted; the flag is
                // reported in the summary and then reset.
                if (!rfqRecordFailed)
                    try { RfqSave(false); }
                    catch (OutOfMemoryException) { throw; }
                    catch (Exception) { rfqRecordFailed = true; }

                List<string> lines = new List<string> { RfqText.F("doneSummary", okCount, (object)done.Count) };
                // Only the first general failure is explained. Recipient and uncertain outcomes
                // are listed per supplier, and cancelled ones are not listed.
                RfqSendOutcome problem = done.FirstOrDefault(o => !o.Sent && o.Failure != MailFailure.Recipient
                    && o.Failure != MailFailure.Cancelled && o.Failure != MailFailure.Uncertain);
                if (problem != null) lines.Add(RfqFailureText(problem.Failure, problem.Detail));
                foreach (RfqSendOutcome o in done.Where(o => o.Failure == MailFailure.Uncertain))
                    lines.Add(o.Supplier.Name + " (" + o.Email + "): " + RfqText.T("failUncertain"));
                foreach (RfqSendOutcome o in done.Where(o => !o.Sent && o.Failure == MailFailure.Recipient))
                    lines.Add(o.Supplier.Name + " (" + o.Email + "): " + RfqText.T("failRecipient"));
                RfqSendOutcome copyProblem = done.FirstOrDefault(o =>
                    o.Sent && !o.CopySaved && o.Detail.StartsWith("copy:"));
                if (done.Any(o => o.CopySaved))
                    lines.Add(RfqText.F("doneCopies", account.SentFolder));
                if (copyProblem != null)
                    lines.Add(RfqText.F("copyFailed", copyProblem.Detail.Substring(5)));
                if (okCount > 0) lines.Add(RfqText.T("doneReplies"));
                if (rfqRecordFailed) { lines.Add(RfqText.T("logFailed")); rfqRecordFailed = false; }
                Quiet.Box(form, string.Join("\r\n\r\n", lines.ToArray()), "Tellelio & Nordara Software",
                    MessageBoxButtons.OK, okCount == done.Count ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                fill();
            }
            catch (OutOfMemoryException) { throw; }
            catch (Exception ex)
            {
                // Any exception while building the summary becomes a warning instead of leaving
                // the handler.
                Warn(ex.Message);
            }
        };
        worker.RunWorkerAsync();
    }

    static void RfqSendBusy(RfqSendView v, bool busy, int total)
    {
        v.Busy = busy;
        // Cancelled is cleared at the start of each run so an earlier cancel cannot stop the new
        // one.
        if (busy) v.Cancelled = false;
        foreach (Control control in v.Locked) control.Enabled = !busy;
        v.Send.Enabled = v.Chat.Enabled = !busy;
        v.Cancel.Visible = busy;
        v.Cancel.Enabled = busy;
        v.Close.Enabled = !busy;
        v.Progress.Visible = busy;
        // Maximum is at least 1, so a total of zero still gives the bar a valid range.
        if (busy) { v.Progress.Maximum = Math.Max(1, total); v.Progress.Value = 0; }
    }

    void RfqRecord(RfqStore store, RfqRequest request, RfqSendOutcome o,
        Dictionary<string, string> quoteLinks)
    {
        string link;
        quoteLinks.TryGetValue(o.Supplier.Key, out link);
        // Failed and uncertain outcomes are recorded as well. A sent message whose copy was saved
        // gets an empty Detail; a failure's Detail is prefixed with its kind.
        store.Sent.Add(new RfqSent
        {
            Request = request.Number, SupplierKey = o.Supplier.Key, Supplier = o.Supplier.Name,
            Channel = "email", Address = o.Email, SentUtc = RfqStore.Utc(RfqSender.Clock()),
            Status = o.Sent ? "sent" : o.Failure == MailFailure.Uncertain ? "uncertain" : "failed",
            Detail = o.Sent ? (o.CopySaved ? "" : o.Detail) : o.Failure + ": " + o.Detail,
            MessageId = o.MessageId, QuoteLink = link ?? ""
        });
        // A failed save sets rfqRecordFailed, which the completion handler reports once.
        try { RfqSave(false); }
        catch (OutOfMemoryException) { throw; }
        catch (Exception) { rfqRecordFailed = true; }
    }

    static string RfqFailureShort(RfqSendOutcome o)
    {
        switch (o.Failure)
        {
            case MailFailure.Recipient: return RfqText.T("failRecipient");
            case MailFailure.Cancelled: return RfqText.T("statusCancelled");
            case MailFailure.Login: return RfqText.T("failShortLogin");
            // Network, security and timeout failures share one short text.
            case MailFailure.Network: case MailFailure.Security: case MailFailure.Timeout:
                return RfqText.T("failShortNetwork");
            case MailFailure.Size: return RfqText.T("failShortSize");
            case MailFailure.Uncertain: return RfqText.T("failUncertain");
            // Any other kind, including one added later, reads as refused.
            default: return RfqText.T("failShortRefused");
        }
    }

    /// <summary>
    /// This is the longer text for warnings and the summary; only a login failure leaves out the
    /// detail.
    /// </summary>
    static string RfqFailureText(MailFailure kind, string detail)
    {
        switch (kind)
        {
            case MailFailure.Login: return RfqText.T("failLogin");
            case MailFailure.Network: case MailFailure.Security: case MailFailure.Timeout:
                return RfqText.F("failNetwork", detail);
            default: return RfqText.F("failRefused", detail);
        }
    }

    // Quote links need the desk record; if it cannot be checked, sends go without links.
    bool RfqQuoteLinksAvailable()
    {
        // Any exception other than running out of memory counts as links not available.
        try { return RfqSupplierDeskReady(); }
        catch (OutOfMemoryException) { throw; }
        catch (Exception) { return false; }
    }

    void ShowRfqAccount(IWin32Window owner)
    {
        RfqRequireWrite();
        // The account form is opened through RfqWindowOnce under the key "account" and disposed
        // when its modal dialog closes.
        RfqWindowOnce("account", delegate {
            using (Form form = RfqBuildAccountForm()) form.ShowDialog(owner);
        });
    }
}
}
