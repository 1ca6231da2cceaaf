/*
 * Lets the user choose which exhibitors to search, reads each one's contacts in the background
 * behind a cancellable progress dialog, and then shows the candidates in a checkable review list.
 * Targets with the same website and folded name share one reading. The readers write each target's
 * Found result, and the review form reads it afterwards, so reading has to finish before the
 * review is built. Review rows combine the emails and phones that the show's directory published
 * for an exhibitor with the finder's contacts. Duplicates are dropped, and only confirmed or
 * directory rows start ticked.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace ValroLor
{
    public partial class MainForm
    {
        /// <summary>Ask what "all" covers: every checked exhibitor, or the ones listed.</summary>
        private System.Windows.Forms.DialogResult RfqAskScope(int all, int shown, string one)
        {
            // In quiet mode no dialog is built; the preset RfqScopeQuietAnswer stands in for the
            // user's choice.
            if (Quiet.On) return ValroLor.MainForm.RfqScopeQuietAnswer;
            using (var dlg = new Form { Name = "rfqScope", Text = RfqText.T("findContacts"), StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ShowInTaskbar = false, MinimizeBox = false, MaximizeBox = false, Font = Font })
            {
                // Grows with text.
                var panel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, Padding = new Padding(12) };
                // A null name becomes empty, and a name longer than 70 characters is cut to 69
                // plus an ellipsis, so an 80-character name ends up 70 characters long.
                var name = (one ?? "").Trim();
                if (name.Length > 70) name = name.Substring(0, 69) + "…";
                var intro = new Label { AutoSize = true, MaximumSize = new Size(480, 0), Text = RfqText.T("scopeAsk"), UseMnemonic = false, Margin = new Padding(3, 3, 3, 8) };
                // Full-width rows, wider than the dialog inset.
                Func<string, System.Windows.Forms.DialogResult, Button> row = (text, result) => new Button { Text = text, DialogResult = result, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, MinimumSize = new Size(420, 32), MaximumSize = new Size(560, 0), FlatStyle = FlatStyle.System, UseMnemonic = false, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(8, 0, 8, 0) };
                // When more exhibitors are shown than "all" covers, the wording carries both
                // numbers. Choosing this returns Yes.
                var bAll = row(shown > all ? RfqText.F("scopeAllFirst", all, shown) : RfqText.F("scopeAll", all), DialogResult.Yes);
                bAll.Font = new Font(Font, FontStyle.Bold);
                // Returns No, meaning only the single named exhibitor.
                var bOne = row(RfqText.F("scopeOne", name), DialogResult.No);
                var bCancel = new Button { Text = RfqText.T("cancel"), DialogResult = DialogResult.Cancel, AutoSize = true, MinimumSize = new Size(90, 28), FlatStyle = FlatStyle.System, Anchor = AnchorStyles.Right };
                bCancel.Margin = new Padding(3, 10, 3, 3);
                panel.Controls.AddRange(new Control[] { intro, bAll, bOne, bCancel });
                dlg.Controls.Add(panel);
                // Enter picks the bold "all" row and Escape cancels, so the result is always Yes,
                // No or Cancel.
                dlg.AcceptButton = bAll; dlg.CancelButton = bCancel;
                return dlg.ShowDialog(this);
            }
        }

        /// <summary>Read every target's contacts, then show the candidates for review.</summary>
        private void RfqFindAndReview(System.Windows.Forms.IWin32Window owner, List<RfqContactTarget> targets, Action done)
        {
            // Passing the target count as listed means the review never adds the "list limited"
            // line.
            RfqFindAndReview(owner, targets, done, targets.Count);
        }

        private void RfqFindAndReview(System.Windows.Forms.IWin32Window owner, List<RfqContactTarget> targets, Action done, int listed)
        {
            // With no targets nothing opens and done is never called.
            if (targets.Count == 0) return;
            // The actual work is handed to RfqWindowOnce under the key "find".
            RfqWindowOnce("find", delegate { RfqFindAndReviewOnce(owner, targets, done, listed); });
        }

        private void RfqFindAndReviewOnce(System.Windows.Forms.IWin32Window owner, List<RfqContactTarget> targets, Action done, int listed)
        {
            // Reading does not write anything; it takes a while, so it is shown and cancellable.
            Func<string> progressText = () => targets.Count == 1 ? RfqText.F("finding", targets[0].Exhibitor.Name) : RfqText.F("readingMany", 0, targets.Count);
            using (var progress = new Form { Text = RfqText.T("findContacts"), StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ShowInTaskbar = false, MinimizeBox = false, MaximizeBox = false, ControlBox = false, Font = Font })
            {
                var layout = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, Padding = new Padding(12) };
                var label = new Label { AutoSize = true, MinimumSize = new Size(480, 0), MaximumSize = new Size(480, 0), UseMnemonic = false, Text = progressText() };
                // Count by exhibitor, not page: one website failing never hides the rest.
                var bar = new ProgressBar { Width = 480, Height = 16, Maximum = targets.Count };
                // A left margin of 390 pushes the button toward the right edge of the
                // 480-pixel-wide column.
                var cancel = new Button { Text = RfqText.T("cancel"), AutoSize = true, MinimumSize = new Size(90, 28), FlatStyle = FlatStyle.System, Margin = new Padding(390, 8, 3, 3) };
                layout.Controls.AddRange(new Control[] { label, bar, cancel });
                progress.Controls.Add(layout);
                // Both flags live in this closure: cancelled is set on the UI thread and polled by
                // the readers through a lambda, and finished marks that the worker has completed.
                var cancelled = false;
                var finished = false;
                // Stopping runs only once. It disables the button and shows the stopping text, and
                // readers notice the flag at their next loop check or inside the finder.
                Action stop = delegate { if (cancelled) return; cancelled = true; cancel.Enabled = false; label.Text = RfqText.T("stopping"); };
                cancel.Click += delegate { stop(); };
                // Any attempt to close the dialog while reading, such as Alt+F4, becomes a stop
                // request instead. Only worker completion or a Windows shutdown actually closes
                // it.
                progress.FormClosing += delegate(object sender, FormClosingEventArgs e) { if (!finished && e.CloseReason != CloseReason.WindowsShutDown) { e.Cancel = true; stop(); } };
                var worker = new BackgroundWorker { WorkerReportsProgress = true };
                // The worker runs the core with four parallel readers, and each report is
                // marshalled back to the UI thread by ReportProgress.
                worker.DoWork += delegate { RfqFindContactsCore(targets, () => cancelled, (n, name) => worker.ReportProgress(n, name), 4); };
                worker.ProgressChanged += delegate(object sender, ProgressChangedEventArgs e)
                {
                    // After a stop request, progress reports no longer overwrite the stopping
                    // text.
                    if (cancelled) return;
                    // ProgressPercentage carries the number of finished targets, not a percentage.
                    // For example, 3 with ten targets reads as 3 of 10, with the exhibitor name on
                    // a second line.
                    label.Text = targets.Count == 1 ? RfqText.F("finding", e.UserState) : RfqText.F("readingMany", e.ProgressPercentage, targets.Count) + "\r\n" + e.UserState;
                    // The value is clamped to the bar's range, which is 0 to the target count.
                    bar.Value = Math.Max(0, Math.Min(bar.Maximum, e.ProgressPercentage));
                };
                Exception failure = null;
                // Completion is handled on the UI thread. It keeps any error, sets finished so the
                // closing guard lets the dialog go, and then closes it.
                worker.RunWorkerCompleted += delegate(object sender, RunWorkerCompletedEventArgs e) { failure = e.Error; finished = true; worker.Dispose(); progress.Close(); };
                // The worker starts only once the dialog is visible, so early progress reports
                // have a shown form to update.
                progress.Shown += delegate { worker.RunWorkerAsync(); };
                // In quiet mode reading runs synchronously on this thread with one reader, no
                // cancellation and no progress.
                if (Quiet.On) { RfqFindContactsCore(targets, () => false, null); finished = true; }
                else progress.ShowDialog(owner);
                // An exception from the worker is rethrown here on the caller's thread.
                if (failure != null) throw failure;
                if (!finished) return; // cancelled: nothing reviewed, nothing written
            }
            // Quiet mode stops after reading: no review is shown and done is not called.
            if (Quiet.On) return;
            // done runs only when the review closes with OK.
            using (var review = RfqBuildReviewForm(targets, listed))
                if (review.ShowDialog(owner) == DialogResult.OK && done != null) done();
        }

        /// <summary>Reads every target with a single reader.</summary>
        private static void RfqFindContactsCore(List<RfqContactTarget> targets, Func<bool> cancelled, Action<int, string> progress)
        {
            // One reader means everything is read inline on the calling thread.
            RfqFindContactsCore(targets, cancelled, progress, 1);
        }

        /// <summary>Targets with the same website and name share one reading; readers work in parallel, 1 reads them one at a time.</summary>
        internal static void RfqFindContactsCore(List<RfqContactTarget> targets, Func<bool> cancelled, Action<int, string> progress, int readers)
        {
            // primaries are read once each. sharers maps each primary to the other targets that
            // reuse its result, and seen maps a share key to its first target, compared ordinally.
            var primaries = new List<RfqContactTarget>();
            var sharers = new Dictionary<RfqContactTarget, List<RfqContactTarget>>();
            var seen = new Dictionary<string, RfqContactTarget>(StringComparer.Ordinal);
            foreach (var t in targets)
            {
                var web = RfqWebsiteKey(t.Exhibitor == null ? "" : t.Exhibitor.Website);
                // The name is lowercased and stripped of everything but letters and digits, so
                // "ACME GmbH." and "Acme Gmbh" both become "acmegmbh".
                var label2 = t.Exhibitor == null ? "" : Regex.Replace((t.Exhibitor.Name ?? "").ToLowerInvariant(), @"[^\p{L}\p{N}]+", "");
                // Without a website the key is empty, so that target is never shared and always
                // gets its own reading.
                var baseKey = web.Length == 0 ? "" : web + "|" + label2;
                RfqContactTarget first;
                // A later target with the same key joins the first one's sharers and is not read
                // itself.
                if (baseKey.Length > 0 && seen.TryGetValue(baseKey, out first)) { sharers[first].Add(t); continue; }
                if (baseKey.Length > 0) seen[baseKey] = t;
                primaries.Add(t);
                sharers[t] = new List<RfqContactTarget>();
            }
            // Readers get disjoint targets, so concurrent reads never clash on one website's session.
            var next = -1;
            // done counts finished targets including sharers, while stop is set to 1 by a
            // cancellation or a fatal error so that every reader leaves its loop.
            var done = 0;
            var stop = 0;
            Exception fatal = null;
            // A finder assigned to RfqContactFinder takes precedence; otherwise
            // FairWebsiteEnrichment.FindContacts is used.
            var finder = ValroLor.MainForm.RfqContactFinder ?? FairWebsiteEnrichment.FindContacts;
            ThreadStart read = delegate
            {
                try
                {
                    // stop is read through CompareExchange so each thread sees the latest value.
                    while (Interlocked.CompareExchange(ref stop, 0, 0) == 0 && !cancelled())
                    {
                        // next starts at -1, so the first Increment yields index 0, and each index
                        // is claimed by exactly one thread.
                        var at = Interlocked.Increment(ref next);
                        if (at >= primaries.Count) break;
                        var t = primaries[at];
                        FairContactResult r;
                        // A cancellation from the finder stops all readers. Any other exception
                        // except OutOfMemoryException becomes a result whose Summary is the
                        // message, so one failing site does not end the run.
                        try { r = finder(t.Exhibitor, cancelled); }
                        catch (OperationCanceledException) { Interlocked.Exchange(ref stop, 1); break; }
                        catch (Exception ex) { if (ex is OutOfMemoryException) throw; r = new FairContactResult { Summary = ex.Message }; }
                        // The sharers receive the same result object as their primary.
                        t.Found = r;
                        foreach (var s in sharers[t]) s.Found = r;
                        // Progress jumps by the primary plus its sharers; a primary with two
                        // sharers adds 3.
                        var reported = Interlocked.Add(ref done, 1 + sharers[t].Count);
                        // The callback runs on the reader's thread and names the primary
                        // exhibitor.
                        if (progress != null) progress(reported, t.Exhibitor.Name);
                    }
                }
                catch (Exception ex) { Interlocked.CompareExchange(ref fatal, ex, null); Interlocked.Exchange(ref stop, 1); }
            };
            // The reader count is clamped between 1 and the number of primaries. Asking for 4 with
            // 2 primaries starts 2 threads, and with no primaries one inline reader exits at once.
            readers = Math.Max(1, Math.Min(readers, primaries.Count));
            if (readers <= 1) read();
            else
            {
                // The threads are background threads, so they do not keep the process alive on
                // exit.
                var running = Enumerable.Range(0, readers).Select(k => new Thread(read) { IsBackground = true, Name = "DRAVOLIN contact reader " + k }).ToList();
                foreach (var r in running) r.Start();
                // Joining every thread before the check below means fatal is complete once it is
                // read.
                foreach (var r in running) r.Join();
            }
            // Only the first fatal error, kept by CompareExchange, is rethrown.
            if (fatal != null) throw fatal;
        }

        /// <summary>Site without scheme, leading www or trailing slash: equal for the show's and the profile's copy of one site.</summary>
        private static string RfqWebsiteKey(string website)
        {
            var s = (website ?? "").Trim().ToLowerInvariant();
            s = Regex.Replace(s, @"^[a-z]+://", "");
            if (s.StartsWith("www.", StringComparison.Ordinal)) s = s.Substring(4);
            return s.TrimEnd('/');
        }

        /// <summary>Contacts the directory itself published for this exhibitor: findings of the show's own server, never memory.</summary>
        internal static List<FairContactFinding> RfqDirectoryFindings(RfqContactTarget t)
        {
            var result = new List<FairContactFinding>();
            // A missing target, fair or exhibitor yields an empty list.
            if (t == null || t.Fair == null || t.Exhibitor == null) return result;
            var e = t.Exhibitor;
            var ed = t.Fair.Edition;
            // Reached the show's server (profile, list, or show site itself).
            var source = new[] { e.ProfileUrl, e.SourceUrl, ed == null ? "" : ed.DirectoryUrl }.FirstOrDefault(FairIsSafeUrl)
                ?? new[] { e.ProfileUrl, e.SourceUrl, ed == null ? "" : ed.DirectoryUrl }.FirstOrDefault(RfqIsWebPage) ?? "";
            // The source is the first of profile, source or directory URL that passes
            // FairIsSafeUrl, otherwise the first plain http or https page. Without one, no
            // findings are returned even if an email is present.
            if (source.Length == 0) return result;
            // The evidence names the fair with its year, and a year of 0 or less is left out.
            var evidence = RfqText.T("fromDirectory") + (ed == null ? "" : ": " + ((ed.Fair ?? "") + " " + (ed.Year > 0 ? ed.Year.ToString(System.Globalization.CultureInfo.InvariantCulture) : "")).Trim());
            // The published email field may hold several addresses separated by semicolons, commas
            // or whitespace.
            foreach (var piece in Regex.Split(e.Email ?? "", @"[;,\s]+"))
            {
                // Angle brackets, dots and quotes are stripped from the ends, the address is
                // lowercased, and a mailto prefix is removed.
                var v = piece.Trim().Trim('<', '>', '.', '"', '\'').ToLowerInvariant();
                if (v.StartsWith("mailto:", StringComparison.Ordinal)) v = v.Substring(7);
                // An address is kept only if it is at most 254 characters, looks like an address,
                // and has not already been added.
                if (v.Length > 0 && v.Length <= 254 && MailPresets.LooksLikeAddress(v) && !result.Any(f => f.Kind == "email" && f.Value == v))
                    result.Add(new FairContactFinding { Kind = "email", Value = v, SourceUrl = source, Evidence = evidence });
            }
            // The field is split at semicolons, commas, line breaks, " / ", or whitespace after a
            // digit that comes before a label. "+49 30 1234567 Fax +49 30 7654321" therefore
            // splits just before "Fax", while spaces between digits do not split.
            foreach (var piece in Regex.Split(e.Phone ?? "", @"[;,\r\n]|\s+/\s+|(?<=[0-9])\s+(?=[^\s0-9+(])"))
            {
                // The directory's own label before or after a number tells a fax from a phone.
                var lead = Regex.Match(piece, @"^[^0-9+(]*").Value;
                // The body starts at the first digit, plus sign or opening parenthesis, and
                // everything before it is the leading label.
                var body = piece.Substring(lead.Length);
                // The value is the leading run of number characters, with trailing spaces,
                // parentheses, dots, slashes and dashes trimmed.
                var value = Regex.Match(body, @"^[0-9+() ./\-]+").Value.TrimEnd(' ', '(', '.', '/', '-');
                // A parenthesised label right after the number, such as "(fax)", also counts as a
                // note.
                var tail = Regex.Match(body.Substring(value.Length), @"^\s*\(([^)0-9]*)\)");
                var note = lead + " " + (tail.Success ? tail.Groups[1].Value : "");
                var isFax = Regex.IsMatch(note, @"fax|t[ée]l[ée]copie|传真", RegexOptions.IgnoreCase);
                var isVoice = Regex.IsMatch(note, @"\b(?:tel|tél|telefon\w*|t[ée]l[ée]phone|phone|mob\w*|cell\w*|handy)\b|电话|手机", RegexOptions.IgnoreCase);
                // A number is skipped only if it is labelled fax and not also as a phone, so
                // "Tel/Fax" entries are kept.
                if (isFax && !isVoice) continue;
                var v = Regex.Replace(value, @"\s+", " ").Trim();
                var digits = RfqStore.Digits(v).Length;
                // A phone needs 7 to 20 digits, at most 40 characters and only number characters.
                // Two numbers with the same digits count as one.
                if (digits < 7 || digits > 20 || v.Length > 40 || !Regex.IsMatch(v, @"^[0-9+() ./\-]+$") || result.Any(f => f.Kind == "phone" && RfqStore.Digits(f.Value) == RfqStore.Digits(v))) continue;
                result.Add(new FairContactFinding { Kind = "phone", Value = v, SourceUrl = source, Evidence = evidence });
            }
            return result;
        }

        private static bool RfqIsWebPage(string url)
        {
            Uri u;
            // Only absolute http or https URLs with a host count as web pages.
            return Uri.TryCreate(url ?? "", UriKind.Absolute, out u) && (u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeHttp) && u.Host.Length > 0;
        }

        /// <summary>Contact identity for review dedup: mail case-folded, phone by digits, so one address printed three times counts once.</summary>
        private static bool RfqSameContact(string kind, string a, string b)
        {
            // Emails and wechat IDs compare as trimmed text ignoring case. Every other kind
            // compares by digits, and empty digits never match.
            if (kind == "email" || kind == "wechat") return string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
            var da = RfqStore.Digits(a);
            var db = RfqStore.Digits(b);
            return da.Length > 0 && da == db;
        }

        /// <summary>Directory's published contacts first, then the finder's answers the directory did not already list.</summary>
        private static List<KeyValuePair<FairContactFinding, bool>> RfqReviewRows(RfqContactTarget t, HashSet<FairContactFinding> directory)
        {
            // Directory rows come first, are flagged true so they arrive ticked, and are recorded
            // in the caller's directory set.
            var rows = new List<KeyValuePair<FairContactFinding, bool>>();
            foreach (var d in RfqDirectoryFindings(t))
            {
                directory.Add(d);
                rows.Add(new KeyValuePair<FairContactFinding, bool>(d, true));
            }
            var result = t.Found;
            // A finder contact is added only if no earlier row of the same kind is the same
            // contact, including earlier finder rows. Its flag is the result's IdentityVerified.
            if (result != null) foreach (var f in result.Contacts)
                if (!rows.Any(r => r.Key.Kind == f.Kind && RfqSameContact(f.Kind, r.Key.Value, f.Value))) rows.Add(new KeyValuePair<FairContactFinding, bool>(f, result.IdentityVerified));
            return rows;
        }

        private Form RfqBuildReviewForm(List<RfqContactTarget> targets)
        {
            // Using the target count as listed means the note never mentions a limited list.
            return RfqBuildReviewForm(targets, targets.Count);
        }

        private Form RfqBuildReviewForm(List<RfqContactTarget> targets, int listed)
        {
            // The title carries the target count only when at least one target belongs to a fair.
            var fair = targets.Any(delegate (RfqContactTarget t) { return t.Fair != null; });
            var form = new Form { Name = "rfqReview", Text = fair ? RfqText.F("reviewTitleFair", targets.Count) : RfqText.T("reviewTitle"), StartPosition = FormStartPosition.CenterParent, Size = new Size(1040, 620), MinimumSize = new Size(820, 480), ShowInTaskbar = false, MinimizeBox = false, Font = Font };
            // When more exhibitors were listed than were read, for example 50 listed and 20 read,
            // a second line says so.
            var note = new Label { Name = "rfqReviewNote", Dock = DockStyle.Top, AutoSize = false, Height = 52, Padding = new Padding(8, 6, 8, 0), UseMnemonic = false, Text = RfqText.T("reviewNote") + (listed > targets.Count ? "\r\n" + RfqText.F("listLimited", targets.Count, listed) : "") };
            RfqFitLabel(note, form);
            var listSummary = new List<string>();
            // Every contact the shows published is the directory's own contact details, not a reading.
            var directory = new HashSet<FairContactFinding>();
            var list = new RfqListView { Name = "rfqFindings", Dock = DockStyle.Fill, View = View.Details, CheckBoxes = true, FullRowSelect = true, GridLines = true, ShowGroups = true, ShowItemToolTips = true };
            list.Columns.Add(RfqText.T("kind"), 100);
            list.Columns.Add(RfqText.T("value"), 260);
            list.Columns.Add(RfqText.T("foundOn"), 420);
            list.Columns.Add("", 200);
            var withNothing = new List<string>();
            var withContacts = 0;
            foreach (var t in targets)
            {
                // Each target gets its own group, headed by its name and, when it has one, its
                // website.
                var group = new ListViewGroup(t.Exhibitor.Name + (t.Exhibitor.Website.Length > 0 ? "  ·  " + t.Exhibitor.Website : ""));
                list.Groups.Add(group);
                var result = t.Found;
                var rows = RfqReviewRows(t, directory);
                // A target with no rows goes to the nothing-found line, and its finder summary, if
                // any, goes into that line's tooltip.
                if (rows.Count == 0)
                {
                    withNothing.Add(t.Exhibitor.Name + (t.Exhibitor.Website.Trim().Length == 0 ? " (" + RfqText.T("noWebsite") + ")" : ""));
                    if (result != null) listSummary.Add(t.Exhibitor.Name + ": " + result.Summary);
                    continue;
                }
                withContacts++;
                foreach (var row in rows)
                {
                    // Directory rows state their evidence as the contacts the show itself published, never as a reading.
                    var f = row.Key;
                    // Membership in the directory set decides the evidence column, and it takes
                    // precedence over the "not confirmed" text.
                    var fromDirectory = directory.Contains(f);
                    var evidence = fromDirectory ? RfqText.T("fromDirectory") : row.Value ? "" : RfqText.T("notConfirmed");
                    var item = new ListViewItem(new[] { RfqText.T(f.Kind), f.Value, f.SourceUrl, evidence }, group);
                    // Confirmed finds arrive ticked, unconfirmed ones unticked: the user decides.
                    item.Checked = row.Value; item.Tag = new KeyValuePair<RfqContactTarget, FairContactFinding>(t, f); item.ToolTipText = f.Evidence;
                    // Unticked, unconfirmed rows are also drawn in a warning colour.
                    if (!row.Value) item.ForeColor = Color.DarkGoldenrod;
                    list.Items.Add(item);
                }
            }
            // The info strip collapses to zero height when every target produced at least one row.
            var info = TextAccessController.Content(new Label { Name = "rfqReviewInfo", Dock = DockStyle.Bottom, AutoSize = false, Height = withNothing.Count == 0 ? 0 : 44, Padding = new Padding(8, 4, 8, 0), ForeColor = Color.DimGray, UseMnemonic = false, AutoEllipsis = true,
                Text = withNothing.Count == 0 ? "" : RfqText.T("nothingFound") + " " + string.Join("; ", withNothing.ToArray()) });
            // One table cell can hold many lines; nobody scrolls a two-line status bar.
            if (listSummary.Count > 0) new ToolTip().SetToolTip(info, string.Join("\r\n", listSummary.ToArray()));
            var count = TextAccessController.Content(new Label { Name = "rfqReviewCount", Dock = DockStyle.Bottom, AutoSize = false, Height = 24, Padding = new Padding(8, 5, 8, 0), UseMnemonic = false, AutoEllipsis = true });
            var counting = false; // tick events running while the list is still receiving items answer there; the count runs once afterwards
            Action recount = delegate
            {
                // The count shows every row next to the ticked ones.
                var all = 0; var sel = 0;
                foreach (ListViewItem x in list.Items) { all++; if (x.Checked) sel++; }
                count.Text = RfqText.F("shownCount", all, sel);
            };
            var btns = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(6) };
            var close = RfqButton(btns, "cancel");
            close.Text = RfqText.T("close");
            close.DialogResult = DialogResult.Cancel;
            form.CancelButton = close;
            var keep = RfqButton(btns, "keep");
            keep.Font = new Font(Font, FontStyle.Bold);
            // With no rows there is nothing to keep or tick, so Keep and both selection buttons
            // start disabled.
            keep.Enabled = list.Items.Count > 0;
            keep.Click += delegate { RfqReviewKeep(form, list, targets); };
            var save = RfqButton(btns, "saveList");
            save.Margin = new Padding(3, 3, 18, 3);
            save.Click += delegate { RfqReviewSaveList(form, list, targets); };
            // The flag silences the per-item handler while every row is ticked or unticked, and a
            // single recount follows.
            Action<bool> tickAll = delegate(bool on)
            {
                counting = true;
                foreach (ListViewItem x in list.Items) x.Checked = on;
                counting = false;
                recount();
            };
            var selectNone = RfqButton(btns, "selectNone");
            selectNone.Enabled = list.Items.Count > 0;
            selectNone.Click += delegate { tickAll(false); };
            var selectAll = RfqButton(btns, "selectAll");
            selectAll.Enabled = list.Items.Count > 0;
            selectAll.Click += delegate { tickAll(true); };
            // Single ticks by the user recount at once unless a bulk change is running.
            list.ItemChecked += delegate { if (!counting) recount(); };
            form.Shown += delegate { RfqReviewShown(form, list); };
            // The initial count runs once here, with the handler silenced.
            counting = true;
            recount();
            counting = false;
            // The filling list is added first so it is docked last and takes the space the top and
            // bottom strips leave.
            form.Controls.Add(list); form.Controls.Add(info); form.Controls.Add(count); form.Controls.Add(btns); form.Controls.Add(note);
            return form;
        }
    }
}
