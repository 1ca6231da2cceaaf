using System;
using System.Collections.Generic;
using System.Security;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml.XPath;

namespace ValroLor
{
    // ============================================================ FAIRS AND THE OFFICE ===============================================================

    public partial class MainForm : Form
    {
        void RfqSaveContactList(IWin32Window owner, List<RfqContactTarget> targets, List<KeyValuePair<RfqContactTarget, FairContactFinding>> ticked)
        {
            var rows = RfqContactListRows(targets, ticked);
            string chosen;
            if (Quiet.On)
            {
                // The acceptance driver names the file itself, because it cannot drive the operating system's save-file window.
                chosen = RfqListQuietFile;
                if (chosen == null) return;
            }
            else
            {
                // The Excel workbook is built in memory, not through a file, so both formats use the operating system's save-file window the same way.
                var filter = RfqText.T("csvType") + " (*.csv)|*.csv|" + RfqText.T("xlsxType") + " (*.xlsx)|*.xlsx";
                using (var sd = new SaveFileDialog
                {
                    Filter = filter,
                    FilterIndex = 1,
                    FileName = RfqContactListName(targets, DateTime.Today),
                    DefaultExt = "csv",
                    AddExtension = true,
                    OverwritePrompt = true,
                    RestoreDirectory = true
                })
                {
                    if (sd.ShowDialog(owner) != DialogResult.OK) return;
                    // Filter index 2 is the xlsx entry in the filter above, and its extension is
                    // added only when the typed name has neither .csv nor .xlsx.
                    chosen = RfqListFileName(sd.FileName, sd.FilterIndex == 2);
                    // The dialog's overwrite prompt only covered the name as typed, not the one with the added extension.
                    if (!string.Equals(chosen, sd.FileName, StringComparison.OrdinalIgnoreCase) && File.Exists(chosen))
                    {
                        var ask = Quiet.Box(owner, RfqText.F("listReplace", Path.GetFileName(chosen)), RfqText.T("saveList").TrimEnd('…'),
                            MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                        if (ask != DialogResult.Yes) return;
                    }
                }
            }
            // The format is taken from the final extension rather than the dialog's filter index,
            // so a name typed as .xlsx while the CSV filter was selected still produces a
            // workbook.
            bool excel = Path.GetExtension(chosen).Equals(".xlsx", StringComparison.OrdinalIgnoreCase);
            var bytes = excel ? RfqContactListXlsx(rows) : RfqContactListCsv(rows);
            // RFQ-10: the file the sales representative is shown is swapped in one step, so a failed write leaves the previous list in place and
            // never a partly written file that a supplier contact could be taken from.
            var dir = Path.GetDirectoryName(Path.GetFullPath(chosen));
            // The temp file sits in the same folder as the target so the replace or move stays on
            // one volume. The leading dot and the random eight-character suffix keep it from
            // colliding with the chosen name or with another save running at the same time.
            var temp = Path.Combine(dir, "." + Path.GetFileName(chosen) + "." + Guid.NewGuid().ToString("N").Substring(0, 8) + ".tmp");
            try
            {
                File.WriteAllBytes(temp, bytes);
                // File.Replace swaps the finished temp file over the existing list in one step;
                // File.Move is used when there is nothing to replace, because File.Replace needs
                // an existing destination.
                if (File.Exists(chosen)) File.Replace(temp, chosen, null); else File.Move(temp, chosen);
            }
            finally
            {
                // This runs whether the write succeeded or failed. After a successful replace or
                // move the temp file no longer exists, so only a leftover from a failed write is
                // deleted. A failed cleanup is swallowed so it cannot hide the outcome of the save
                // itself.
                try { if (File.Exists(temp)) File.Delete(temp); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            // The count is taken from the rows after duplicates were removed, so it can be lower
            // than the number of ticked picks.
            int contacts = rows.Sum(r => r.Email.Count + r.WhatsApp.Count + r.WeChat.Count + r.Phone.Count);
            Quiet.Box(owner, RfqText.F("listSaved", chosen, rows.Count, contacts), RfqText.T("saveList").TrimEnd('…'),
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        void FairMessageSafe(string text)
        {
            // The summary is written on the worker thread; by the time the search finishes the control may already be gone, so a failed
            // write is ignored.
            try { if (fairDetails != null) FairMessage(text); }
            catch (Exception e) { if (e is OutOfMemoryException) throw; }
        }

        int RfqKeepFindings(List<RfqContactTarget> targets, List<KeyValuePair<RfqContactTarget, FairContactFinding>> picks)
        {
            var store = Rfq();
            // The kept findings are grouped per target and all share one saved time.
            var saved = DateTime.UtcNow;
            int companies = 0;
            foreach (var group in picks.GroupBy(p => p.Key))
            {
                var target = group.Key;
                var supplier = target.Supplier;
                if (supplier == null)
                {
                    // Keeping a supplier saves the fair that found it too, once, and the supplier keeps pointing at that file afterwards (FAIR-44, FAIR-49).
                    RfqRequireWrite();
                    string fairId = "";
                    if (target.Fair != null && PlanAccess.Has("tradefairs") && EmployeeAccess.Has("tradefairs.write") && FairEnsureSavedStore())
                    {
                        try
                        {
                            fairId = fairSavedStore.FindId(target.Fair);
                            if (fairId.Length == 0)
                            {
                                ims.Guard();
                                var row = fairSavedStore.Save(target.Fair);
                                fairId = row.Id;
                                fairSavedRows[target.Fair] = row;
                                target.Fair.Shortlisted = true;
                            }
                        }
                        catch (Exception e) { if (e is OutOfMemoryException) throw; fairId = ""; }
                    }
                    var company = target.Exhibitor;
                    // The website lookup is used only when no saved fair id was obtained; with a
                    // fair id the key is always "fair-" plus that id.
                    var existing = fairId.Length == 0 ? store.FindByWebsite(company.Website) : null;
                    supplier = store.Upsert(fairId.Length > 0 ? "fair-" + fairId : (existing != null ? existing.Key : ""),
                        existing != null ? existing.Name : company.Name, company.Country, company.Website,
                        target.Fair == null ? "" : RfqBrands(target.Fair), RfqRoles(company),
                        target.Fair == null || target.Fair.Edition == null ? "" : (target.Fair.Edition.Fair + " " + target.Fair.Edition.Year).Trim(),
                        fairId, saved);
                    target.Supplier = supplier;
                }
                foreach (var pick in group)
                {
                    // A contact whose kind is not one the request can send is skipped and the company is still saved with the rest.
                    try { RfqStore.AddContact(supplier, pick.Value.Kind, pick.Value.Value, pick.Value.SourceUrl, pick.Value.Evidence, true, saved); }
                    catch (ArgumentException) { }
                }
                companies++;
            }
            // Saved once, unless every target is marked not to be saved or nothing was picked.
            if (targets.Any(t => !t.NoSave) && picks.Count > 0) RfqSave();
            return companies;
        }

        static bool RfqTestData { get { return ImsStore.Override != null || Quiet.Forced || MailAccountStore.FolderOverride != null; } }

        bool RfqSupplierDeskReady()
        {
            // A buyer transport that is already set skips both the test-data check and the
            // credential check.
            if (RfqSupplierDeskBuyer != null) return SdAllowed(true, true);
            if (RfqTestData) return false;
            if (!SdAllowed(true, true)) return false;
            return !string.IsNullOrWhiteSpace(LicenseGate.SupplierDeskCredential);
        }

        Dictionary<string, string> RfqCreateQuoteLinks(RfqRequest request, CompanyProfile company, MailAccount account,
            List<RfqSupplier> suppliers, Func<bool> cancelled, Action<string> published)
        {
            var buyer = RfqSupplierDeskBuyer;
            // The refusal applies only when no buyer transport is set; with a buyer set, the links
            // can also be made from test data.
            if (buyer == null && RfqTestData) throw new InvalidOperationException("Online quote links are not created from a test data folder.");
            SupplierDeskApi.Configure(ims);
            var profile = SdNewCompanyTransaction(true);
            var timeZone = new Dictionary<string, object>();
            SdAttachTimeZone(timeZone);
            return RfqQuoteLinks(request, company, account, suppliers, profile, timeZone,
                buyer ?? new Func<Dictionary<string, object>, Dictionary<string, object>>(SupplierDeskApi.Buyer), cancelled, published,
                (invitation, code, link) =>
                {
                    // Saved one supplier at a time: an invitation that completed before a later one failed still has its link, so the deferred
                    // request reopens against the invitation it already has instead of adding a duplicate (RFQ-6, 10, 40).
                    if (invitation.Length <= 0 || !SdAllowed(true, true)) return;
                    // The code and the link are stored under the invitation id, which SdSafe turns
                    // into a key. An invitation with an empty id is not stored.
                    SdStore().SaveSecret("invite-code-" + SdSafe(invitation), code);
                    SdStore().SaveSecret("invite-link-" + SdSafe(invitation), link);
                });
        }

        // The transport is a parameter so tests can simulate an outage, a cancellation, or seat/package exhaustion without a private seam.
        // published(enquiryId) is called the moment the draft is a live, returned enquiry, before the first invitation, so the caller can
        // remember the identity on the request and a later attempt never publishes a second enquiry (RFQ-6, 9).
        // invited(invitationId, code, link) is called as each invitation comes back, so the caller can supersede the one it is replacing only
        // once the replacement exists, and always keep the beta access code the supplier needs (RFQ-10, 11, 53).
        internal static Dictionary<string, string> RfqQuoteLinks(RfqRequest request, CompanyProfile company, MailAccount account,
            List<RfqSupplier> suppliers, Dictionary<string, object> profile, Dictionary<string, object> timeZone,
            Func<Dictionary<string, object>, Dictionary<string, object>> buyer, Func<bool> cancelled, Action<string> published,
            Action<string, string, string> invited)
        {
            // The enquiry is built from the saved request, and blank company and contact fields in the profile are filled from the email account.
            var enquiry = new Dictionary<string, object>(profile ?? new Dictionary<string, object>());
            // The title is the request number followed by its brands, trimmed, so a request with
            // no brands gives just the number.
            enquiry["title"] = (request.Number + " " + string.Join(", ", request.Brands.ToArray())).Trim();
            if (SupplierDeskJson.Text(enquiry, "company").Trim().Length == 0)
                enquiry["company"] = company != null && company.Company.Trim().Length > 0 ? company.Company.Trim() : account.DisplayName;
            if (SupplierDeskJson.Text(enquiry, "contact").Trim().Length == 0) enquiry["contact"] = account.Email;
            if (request.DeliverTo.Trim().Length > 0) enquiry["destination"] = request.DeliverTo.Trim();
            DateTime replyDate;
            enquiry["deadline"] = DateTime.TryParseExact(request.ReplyBy, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out replyDate)
                ? DateTime.SpecifyKind(replyDate.AddHours(23).AddMinutes(59), DateTimeKind.Local).ToUniversalTime()
                    .ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture) : "";
            enquiry["notes"] = request.Notes;
            enquiry["lines"] = request.Lines.Select(l => (object)new Dictionary<string, object>
            {
                { "id", Guid.NewGuid().ToString("N") }, { "brand", l.Brand }, { "reference", l.Reference }, { "description", l.Name },
                { "unit", l.Unit }, { "quantity", l.Qty.ToString(CultureInfo.InvariantCulture) }
            }).ToList();
            // Every request carries the same time zone fields.
            Func<Dictionary<string, object>, Dictionary<string, object>> send = req =>
            {
                // Cancellation is checked before every call, so a cancel can stop the run between
                // invitations after the enquiry is already published. The identity reported
                // through published then lets a retry reuse it.
                if (cancelled != null && cancelled()) throw new OperationCanceledException();
                foreach (var timeField in timeZone) req[timeField.Key] = timeField.Value;
                return buyer(req);
            };
            var enquiryId = "";
            object version = null;
            // A deferred request re-opens its claimed identity until the enquiry is actually published; once it is, a retry never saves or
            // publishes a second one, for the same reason the invitations below are written down one at a time. An identity left on an enquiry
            // that is no longer live is useless, and a fresh one is created instead.
            if (request.DeskId.Length > 0)
            {
                var kept = SupplierDeskJson.Obj(send(new Dictionary<string, object> { { "op", "get" }, { "id", request.DeskId } }), "enquiry");
                var keptState = SupplierDeskJson.Text(kept, "state");
                // The kept identity is reused only when the desk returns the same id in a state
                // other than closed or archived. Otherwise a new enquiry is saved and published.
                if (SupplierDeskJson.Text(kept, "id") == request.DeskId && keptState != "closed" && keptState != "archived")
                {
                    enquiryId = request.DeskId;
                    kept.TryGetValue("version", out version);
                }
            }
            if (enquiryId.Length == 0)
            {
                var saved = SupplierDeskJson.Obj(send(new Dictionary<string, object>
                {
                    { "op", "save" }, { "version", 0 }, { "enquiry", enquiry }
                }), "enquiry");
                enquiryId = SupplierDeskJson.Text(saved, "id");
                if (enquiryId.Length == 0) throw new InvalidOperationException("Supplier Desk did not return the enquiry.");
                saved.TryGetValue("version", out version);
                // Each call returns a new version, and the next call must carry it. That is why
                // version is refreshed after publish and after every invitation.
                var published2 = SupplierDeskJson.Obj(send(new Dictionary<string, object>
                {
                    { "op", "publish" }, { "id", enquiryId }, { "version", version }
                }), "enquiry");
                published2.TryGetValue("version", out version);
            }
            if (published != null) published(enquiryId);
            var result = new Dictionary<string, string>();
            foreach (var supplier in suppliers)
            {
                var name = supplier.Name.Trim();
                // The supplier label sent to the desk is capped at 160 characters.
                if (name.Length > 160) name = name.Substring(0, 160);
                var invitation = send(new Dictionary<string, object>
                {
                    { "op", "invite" }, { "id", enquiryId }, { "version", version }, { "supplierLabel", name }
                });
                var link = SupplierDeskJson.Text(invitation, "link");
                // Only a non-empty https link is accepted. Any other answer stops the whole run,
                // and the earlier invitations have already been handed to invited.
                if (link.Length == 0 || !link.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Supplier Desk did not return a link for " + name + ".");
                // Results are keyed by supplier key, so two suppliers with the same key leave only
                // the later link in the map.
                result[supplier.Key] = link;
                if (invited != null) invited(SupplierDeskJson.Text(invitation, "invitationId"), SupplierDeskJson.Text(invitation, "code"), link);
                SupplierDeskJson.Obj(invitation, "enquiry").TryGetValue("version", out version);
            }
            return result;
        }

        RfqStore Rfq()
        {
            if (ims == null || !ims.Loaded) throw new InvalidOperationException(RfqText.T("noAccess"));
            var folder = Path.Combine(ims.Folder, "Requests");
            // The store is reloaded whenever the data folder changes, so a cached store never
            // serves requests from another folder.
            if (rfqStore == null || !string.Equals(rfqStore.Folder, folder, StringComparison.OrdinalIgnoreCase))
            {
                rfqStore = RfqStore.Load(ims.Folder);
                if (rfqStore.SuppliersRestored) Warn(RfqText.T("suppliersRestored"));
            }
            return rfqStore;
        }

        bool RfqReadAllowed { get { return PlanAccess.Has("purchasing") && EmployeeAccess.Has("purchasing.read"); } }

        bool RfqWriteAllowed
        {
            get
            {
                return RfqReadAllowed && EmployeeAccess.Has("purchasing.write") && ims != null && ims.Loaded && !ims.ReadOnly;
            }
        }

        // One row per target; each ticked contact is added to its target's row once, together with the page it was found on.
        internal static List<RfqListRow> RfqContactListRows(List<RfqContactTarget> targets, List<KeyValuePair<RfqContactTarget, FairContactFinding>> ticked)
        {
            var rows = new List<RfqListRow>();
            var byTarget = new Dictionary<RfqContactTarget, RfqListRow>();
            foreach (var target in targets)
            {
                // A target listed twice gets only one row, and rows keep the order of their first
                // appearance.
                if (byTarget.ContainsKey(target)) continue;
                var ex = target.Exhibitor;
                var fairOf = target.Fair == null ? null : target.Fair.Edition;
                var row = new RfqListRow
                {
                    Company = ex.Name ?? "", Country = ex.Country ?? "", Website = ex.Website ?? "",
                    Hall = ex.Hall ?? "", Stand = ex.Stand ?? "",
                    Brands = target.Fair != null ? RfqBrands(target.Fair)
                           : (target.Supplier != null ? target.Supplier.Brands : ""),
                    Fair = fairOf != null ? ((fairOf.Fair ?? "") + " " + (fairOf.Year > 0 ? fairOf.Year.ToString(CultureInfo.InvariantCulture) : "")).Trim()
                         : (target.Supplier != null ? target.Supplier.Fair : ""),
                    Note = RfqListNote(target)
                };
                rows.Add(row);
                byTarget[target] = row;
            }
            foreach (var pick in ticked)
            {
                if (pick.Key == null || pick.Value == null) continue;
                RfqListRow row;
                if (!byTarget.TryGetValue(pick.Key, out row)) continue;
                // Only the four known kinds get a column; picks of any other kind, or for targets
                // not in the list, are dropped.
                var bucket = pick.Value.Kind == "email" ? row.Email
                    : pick.Value.Kind == "whatsapp" ? row.WhatsApp
                    : pick.Value.Kind == "wechat" ? row.WeChat
                    : pick.Value.Kind == "phone" ? row.Phone : null;
                if (bucket == null) continue;
                // A contact is added only when the row does not already hold the same contact of
                // that kind, so duplicates are dropped and the first form seen is kept.
                if (!bucket.Any(v => RfqSameContact(pick.Value.Kind, v, pick.Value.Value))) bucket.Add(pick.Value.Value);
                if (pick.Value.SourceUrl.Length > 0 && !row.Sources.Contains(pick.Value.SourceUrl)) row.Sources.Add(pick.Value.SourceUrl);
            }
            return rows;
        }

        static string RfqListNote(RfqContactTarget t)
        {
            // The checks run in order, so the first missing step decides the note: no website,
            // then not read, then no contacts, then identity not confirmed.
            if (t.Exhibitor.Website.Trim().Length == 0) return RfqText.T("noWebsite");
            if (t.Found == null) return RfqText.T("notRead");
            if (t.Found.Contacts.Count == 0) return RfqText.T(t.Found.CheckedUrls.Count == 0 ? "siteUnread" : "noneOnSite");
            if (!t.Found.IdentityVerified) return RfqText.T("notConfirmed");
            return "";
        }

        static string[] RfqListHeader()
        {
            return new[] { RfqText.T("company"), RfqText.T("country"), RfqText.T("brands"), RfqText.T("fair"), RfqText.T("hall"), RfqText.T("stand"),
                RfqText.T("website"), RfqText.T("email"), RfqText.T("whatsapp"), RfqText.T("wechat"), RfqText.T("phone"),
                RfqText.T("foundOn"), RfqText.T("note") };
        }

        static string[] RfqListValues(RfqListRow r, string join, Func<string, string> number, Func<string, string> label)
        {
            return new[] { r.Company, r.Country, r.Brands, r.Fair, label(r.Hall), label(r.Stand), r.Website, string.Join(join, r.Email.ToArray()),
                string.Join(join, r.WhatsApp.Select(number).ToArray()), string.Join(join, r.WeChat.ToArray()), string.Join(join, r.Phone.Select(number).ToArray()),
                string.Join(join, r.Sources.ToArray()), r.Note };
        }

        // The spreadsheet a CSV opens into follows the Windows list separator, so the file is written with whichever one the company uses.
        internal static char RfqCsvSeparator()
        {
            // Any list separator other than ";" falls back to a comma.
            return CultureInfo.CurrentCulture.TextInfo.ListSeparator == ";" ? ';' : ',';
        }

        internal static byte[] RfqContactListCsv(List<RfqListRow> rows)
        {
            return RfqContactListCsv(rows, RfqCsvSeparator());
        }

        internal static byte[] RfqContactListCsv(List<RfqListRow> rows, char separator)
        {
            var sb = new StringBuilder();
            var sep = separator.ToString();
            sb.Append(string.Join(sep, RfqListHeader().Select(v => RfqCsvCell(v)).ToArray())).Append("\r\n");
            foreach (var r in rows) sb.Append(string.Join(sep, RfqListValues(r, "; ", RfqCsvNumber, RfqCsvLabel).Select(v => RfqCsvCell(v)).ToArray())).Append("\r\n");
            // The byte order mark tells a spreadsheet the file is UTF-8, so an accented company name is read correctly rather than as Windows-1252.
            var utf8 = new UTF8Encoding(true);
            return utf8.GetPreamble().Concat(utf8.GetBytes(sb.ToString())).ToArray();
        }

        // A venue or stand number carrying a leading zero and no letter, such as 08, is read back as the number 8, which is not what the page said.
        internal static string RfqCsvLabel(string value)
        {
            var v = (value ?? "").Trim();
            // The tab prefix makes a spreadsheet keep the value as text. This matches leading-zero
            // numbers such as "08" and dotted, dashed, slashed or colon-joined digit groups such
            // as "3.1" or "12/4", which could otherwise be read as dates or decimals. "A12" is
            // left as it is.
            return Regex.IsMatch(v, @"^([0-9]+([.\-/:][0-9]+)+|0[0-9]+)$") ? "\t" + v : v;
        }

        // The workbook is built in memory; several values in one cell are kept on separate lines.
        internal static byte[] RfqContactListXlsx(List<RfqListRow> rows)
        {
            var book = new XlsxBook();
            var name = RfqText.T("listName");
            // The sheet name is cut to 31 characters, the limit a spreadsheet places on sheet
            // names.
            if (name.Length > 31) name = name.Substring(0, 31);
            var sheet = book.Add(name);
            sheet.FreezeRows = 1;
            sheet.AutoFilter = true;
            var header = RfqListHeader();
            // Fixed column widths, in the header's order.
            var width = new[] { 34.0, 14, 22, 22, 10, 10, 30, 32, 20, 16, 22, 44, 30 };
            // The width array has one entry per header column, thirteen in all, and the two must
            // stay in step.
            for (int c = 0; c < header.Length; c++) { sheet.Text(1, c + 1, header[c], XStyle.Head); sheet.Width(c + 1, width[c]); }
            int rr = 2;
            foreach (var r in rows)
            {
                var vals = RfqListValues(r, "\n", v => v, v => v);
                for (int c = 0; c < vals.Length; c++) sheet.Text(rr, c + 1, vals[c], XStyle.Wrap);
                rr++;
            }
            return book.Save();
        }

        // Values come from third-party web pages, so a cell that a spreadsheet would read as a formula is prefixed with a quote.
        internal static string RfqCsvCell(string value)
        {
            var v = value ?? "";
            // A value that RfqCsvLabel has already prefixed with a tab is recognised only when
            // re-labelling the rest gives the same string back. Such a value keeps its tab, and
            // every other control character run becomes a single space.
            bool tick = v.Length > 1 && v[0] == '\t' && RfqCsvLabel(v.Substring(1)) == v;
            var s = tick ? v : Regex.Replace(v, @"[\x00-\x1F\x7F]+", " ");
            // Formatted phone numbers, one or several joined with "; ", keep their leading plus.
            if (s.Length > 0 && "=+-@".IndexOf(s[0]) >= 0 && !Regex.IsMatch(s, @"^\+[0-9]{1,3} [0-9 ]*[0-9](; \+?[0-9][0-9 ]*[0-9])*$")) s = "'" + s;
            // Quoting is decided after the apostrophe is added, so a prefixed cell that also holds
            // a separator is still quoted as a whole. Embedded quotes are doubled, and leading or
            // trailing spaces or a tab are kept by quoting.
            if (s.IndexOfAny(new[] { ',', '"', ';' }) >= 0 || s != s.Trim()) s = "\"" + s.Replace("\"", "\"\"") + "\"";
            return s;
        }

        // A telephone number on a supplier site is rarely in one clean form, so it is read into "+COUNTRY NATIONAL" and is left alone when it
        // already has that shape, when it is not a number at all, or when it cannot be split with enough confidence to be worth the risk.
        internal static string RfqCsvNumber(string value)
        {
            var v = (value ?? "").Trim();
            // A 00 international prefix becomes "+" only when there are more than nine digits in
            // all, so a short local number that starts with 00 is not rewritten. For example "0049
            // 30 123456" becomes "+49 30 123456".
            if (Regex.IsMatch(v, @"^00\s*[1-9]") && RfqStore.Digits(v).Length > 9) v = "+" + v.Substring(2).TrimStart();
            // A calling code some firms print with the trunk prefix still inside the code, such as "+39 (0) 51 1234567".
            v = Regex.Replace(v, @"^(\+\s*[0-9]{1,3})\s*\(\s*0\s*\)", "$1 ");
            v = Regex.Replace(Regex.Replace(v, @"[\-./()]+", " "), @"\s+", " ").Trim();
            // Either "+" followed by five or more digits, or twelve or more digits not starting
            // with 0, is taken as calling code plus number. For example "+4930123456" becomes "+49
            // 30123456" when 49 is in the two-digit set.
            if (Regex.IsMatch(v, @"^\+[0-9]{5,}$") || Regex.IsMatch(v, @"^[1-9][0-9]{11,}$"))
            {
                var plus = v[0] == '+';
                var digits = plus ? v.Substring(1) : v;
                // The split never runs past the end, because the plus form has at least five
                // digits and the bare form at least twelve, while the code takes at most three.
                int cc = RfqCallingCodeLength(digits);
                v = (plus ? "+" : "") + digits.Substring(0, cc) + " " + digits.Substring(cc);
            }
            else if (Regex.IsMatch(v, @"^[0-9]{7,}$"))
            {
                // A national number is split after three digits, or after four when it starts with 0 not followed by 1 or 2.
                int trunk = v[0] == '0' ? (v[1] == '1' || v[1] == '2' ? 3 : 4) : 3;
                v = v.Substring(0, trunk) + " " + v.Substring(trunk);
            }
            return v;
        }

        // Calling codes 1 and 7 take one digit, the known two-digit codes two, and all others three.
        internal static int RfqCallingCodeLength(string digits)
        {
            if (digits.StartsWith("1", StringComparison.Ordinal) || digits.StartsWith("7", StringComparison.Ordinal)) return 1;
            // The Length check keeps Substring from throwing on a one-digit input.
            if (digits.Length >= 2 && TwoDigitCallingCodes.Contains(digits.Substring(0, 2))) return 2;
            return 3;
        }

        // The prefilled list name carries what the export is actually of, so the save dialog asks the sales representative about a file they
        // already know.
        internal static string RfqContactListName(List<RfqContactTarget> targets, DateTime day)
        {
            var brands = targets.Where(t => t.Fair != null && t.Fair.Matches != null).SelectMany(t => t.Fair.Matches)
                .Where(m => m != null && !string.IsNullOrWhiteSpace(m.Brand))
                .GroupBy(m => m.Brand.Trim(), StringComparer.OrdinalIgnoreCase).OrderByDescending(g => g.Count()).Take(3).Select(g => g.Key).ToList();
            var name = RfqText.T("listName") + (brands.Count > 0 ? " - " + string.Join(", ", brands.ToArray()) : "") + " - " + day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // Characters that are not allowed in a file name are replaced with "-" so the
            // suggested name can be saved as it stands.
            foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '-');
            // A name that is too long is cut to ReadableFairDetails characters and trimmed, so it
            // never ends in a space.
            return name.Length <= ReadableFairDetails ? name : name.Substring(0, ReadableFairDetails).Trim();
        }

        // A name without .csv or .xlsx gets the extension of the format selected in the save dialog.
        internal static string RfqListFileName(string chosen, bool excelChosen)
        {
            var ext = Path.GetExtension(chosen ?? "").ToLowerInvariant();
            if (ext == ".csv" || ext == ".xlsx") return chosen;
            return chosen + (excelChosen ? ".xlsx" : ".csv");
        }
    }
}
