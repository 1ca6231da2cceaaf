/*
 * Adds parts to the draft request for quotes from three sources: the selected finder part, the
 * parts list, or a search that found nothing. It also shows the request window. Button clicks run
 * through RfqGuarded, so failures become warnings. Each write path checks RfqRequireWrite, adds
 * lines through the store from Rfq(), saves, and then calls UpdateRfqFinderButtons to refresh the
 * button labels and states. The missing-part and list paths take their review dialog as a
 * callback, then recheck state afterwards, because the workspace or store may change while the
 * dialog is open.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Windows.Forms;
using System.Xml.Serialization;
using System.ComponentModel;

namespace ValroLor
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// There are two gates: the form-level write flag and the employee permission. If either
        /// fails it throws, so callers stop before touching the draft.
        /// </summary>
        private void RfqRequireWrite()
        {
            if (!RfqWriteAllowed) throw new InvalidOperationException(RfqText.T("noAccess"));
            EmployeeAccess.Require("purchasing.write");
        }

        /// <summary>
        /// The default overload saves with suppliers set to true.
        /// </summary>
        private void RfqSave() { RfqSave(true); }

        private void RfqSave(bool suppliers)
        {
            RfqRequireWrite();
            // The callback throws noAccess when ims is null or read-only, and suppliers is passed
            // through unchanged.
            Rfq().Save(delegate
            {
                if (ims == null || ims.ReadOnly) throw new InvalidOperationException(RfqText.T("noAccess"));
            }, suppliers);
        }

        private void RfqGuarded(Action action)
        {
            try { action(); }
            catch (Exception ex)
            {
                // Only out-of-memory and stack overflow are rethrown. Every other exception
                // becomes a warning with its message, so a click handler does not let it escape.
                if (ex is OutOfMemoryException || ex is StackOverflowException) throw;
                Warn(ex.Message);
            }
        }

        private bool RfqWindowOnce(string kind, Action show)
        {
            // HashSet.Add returns false when kind is already present, so a second call for the
            // same kind returns false without showing anything. The finally block removes kind
            // even when show throws, so the window can be opened again.
            if (!rfqOpenWindows.Add(kind)) return false;
            try { show(); return true; }
            finally { rfqOpenWindows.Remove(kind); }
        }

        private void BuildRfqFinderButtons(Control bar)
        {
            btnRfqAdd = new Button { AutoSize = true, Height = 24, FlatStyle = FlatStyle.System, Name = "btnRfqAdd" };
            btnRfqOpen = new Button { AutoSize = true, Height = 24, FlatStyle = FlatStyle.System, Name = "btnRfqOpen" };
            btnRfqAdd.Click += delegate { RfqGuarded(RfqAddFinderPart); };
            btnRfqOpen.Click += delegate { RfqGuarded(ShowRfqRequest); };
            bar.Controls.Add(btnRfqAdd);
            bar.Controls.Add(btnRfqOpen);
            // The new buttons go right after btnAddInvoice when it is in the bar; otherwise they
            // stay at the end. For example, if btnAddInvoice is at index 3, Add moves to 4 and
            // Open to 5.
            int sesIdx = bar.Controls.IndexOf(btnAddInvoice);
            if (sesIdx >= 0)
            {
                bar.Controls.SetChildIndex(btnRfqAdd, sesIdx + 1);
                bar.Controls.SetChildIndex(btnRfqOpen, sesIdx + 2);
            }
            // A flow panel keeps at least its current height and grows and wraps, so the extra
            // buttons move to a new row instead of being cut off.
            FlowLayoutPanel fp = bar as FlowLayoutPanel;
            if (fp != null)
            {
                fp.MinimumSize = new Size(0, fp.Height);
                fp.WrapContents = true; fp.AutoSize = true;
                fp.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            }
            UpdateRfqFinderButtons();
        }

        private void UpdateRfqFinderButtons()
        {
            // This runs before the null check, so the missing-part action is refreshed even when
            // the request buttons were never built.
            UpdateMissingFinderAction();
            if (btnRfqAdd == null) return;
            bool allowed = RfqReadAllowed;
            btnRfqAdd.Visible = btnRfqOpen.Visible = allowed;
            btnRfqAdd.Text = RfqText.T("addToRequest");
            int n = 0;
            // A failure while reading the count is swallowed, except out of memory, and shows as
            // 0, so a bad store does not stop the refresh.
            try { if (allowed && ims != null && ims.Loaded) n = Rfq().Draft.Lines.Count; }
            catch (Exception ex) { if (ex is OutOfMemoryException) throw; }
            btnRfqOpen.Text = RfqText.F("requestCount", n);
            // Add needs read access, write access and a current finder part. Open only needs read
            // access and a loaded workspace.
            btnRfqAdd.Enabled = allowed && RfqWriteAllowed && RfqFinderPart() != null;
            btnRfqOpen.Enabled = allowed && ims != null && ims.Loaded;
            UpdateListRfqButton();
        }

        /// <summary>
        /// Returns brand, number and name with nulls turned into "", or null when no part applies.
        /// Sources are tried in order: the other list on tab tl, the catalogue finder, then the
        /// main finder row.
        /// </summary>
        private string[] RfqFinderPart()
        {
            // While the trial catalogue is active, a part is offered only if the last finder
            // result was a trial one and neither the catalogue finder nor the other list is
            // selected.
            if (!FinderReadAllowed || TrialCatalogue.IsActive && (!finderLastTrial ||
                CatalogueFinderSelected || listOtherSelected != null)) return null;
            if (listOtherSelected != null && tabs != null && tabs.SelectedTab == tl)
                return new[] { listOtherSelected.Brand ?? "", listOtherSelected.Number ?? "",
                               listOtherSelected.Name ?? "" };
            if (consistentFinderReady && CatalogueFinderSelected)
            {
                CatalogPart p = finderSelectedPart;
                return p == null ? null : new[] { p.Brand ?? "", p.DisplayNumber ?? "", p.Name ?? "" };
            }
            int idx = FinderMainPart();
            if (idx < 0 || data == null) return null;
            return new[] { data.Brand[idx] ?? "", data.Number[idx] ?? "", data.Name[idx] ?? "" };
        }

        private void ClearMissingFinderQuery()
        {
            // An already empty query returns at once and leaves the hint as it is.
            if (missingFinderQuery == "") return;
            missingFinderQuery = ""; missingFinderBrand = "";
            hint1.Text = CatalogueFinderSelected ? Cf("hint") : L.T("hintPart");
            UpdateMissingFinderAction();
        }

        private void ShowMissingFinderQuery(string query, bool tooShort)
        {
            // The query is remembered only when it is non-empty, the finder is readable and the
            // result list is empty.
            if (query == "" || !FinderReadAllowed || partList.Items.Count != 0) return;
            missingFinderQuery = query; missingFinderBrand = finderCurrentBrand;
            // Queries up to 100 characters are shown whole. A 150-character query shows its first
            // 97 characters plus an ellipsis.
            string shown = query.Length <= 100 ? query : query.Substring(0, 97) + "…";
            hint1.Text = L.F(tooShort ? "finderTooShort" : "finderMissing", shown);
            UpdateMissingFinderAction();
        }

        private bool CanRequestMissingFinderPart()
        {
            // The remembered query stays usable only while the brand is unchanged, the trimmed box
            // text still equals it, there are still no results, and both permissions hold. Any
            // change turns the action off.
            return missingFinderQuery != "" && missingFinderBrand == finderCurrentBrand &&
                   partBox.Text.Trim() == missingFinderQuery && FinderReadAllowed &&
                   RfqWriteAllowed && partList.Items.Count == 0;
        }

        private void UpdateMissingFinderAction()
        {
            if (finderRequestMissing == null) return;
            finderRequestMissing.Text = L.T("finderRequestMissing");
            bool ok = CanRequestMissingFinderPart();
            // The action is shown only when it can be used, so it is never visible but disabled.
            finderRequestMissing.Enabled = ok; finderRequestMissing.Visible = ok;
        }

        private void RequestMissingFinderPart()
        {
            ReviewMissingFinderRequest(
                delegate(string message) {
                    return Quiet.Box(this, message, RfqText.T("requestTitle"),
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                },
                ShowRfqRequest);
        }

        /// <summary>
        /// RequestMissingFinderPart supplies a Yes/No box and the request window, and other callers
        /// can pass their own review and openDraft.
        /// </summary>
        private void ReviewMissingFinderRequest(Func<string, DialogResult> review, Action openDraft)
        {
            if (!CanRequestMissingFinderPart()) return;
            // Query, brand and store are captured before the modal review so they can be compared
            // after it.
            string query = missingFinderQuery, brand = missingFinderBrand;
            RfqStore original = Rfq();
            if (review(L.F("finderReviewMissing", query)) != DialogResult.Yes) return;
            // If anything changed while the dialog was open (the conditions, query, brand or store
            // instance), the request is dropped without a message.
            if (!CanRequestMissingFinderPart() || missingFinderQuery != query || missingFinderBrand != brand ||
                !ReferenceEquals(original, Rfq())) return;
            RfqRequireWrite();
            // The key is built with an empty brand and compared case-insensitively with the keys
            // of the draft lines. A match skips adding but still refreshes and opens the draft.
            string key = RfqStore.LineKey("", query);
            // A sent draft skips both the duplicate check and the 500-line cap.
            if (original.DraftSent || !original.Draft.Lines.Any(line => RfqStore.LineKey(line.Brand, line.Reference)
                .Equals(key, StringComparison.OrdinalIgnoreCase)))
            {
                if (!original.DraftSent && original.Draft.Lines.Count >= 500)
                    throw new InvalidOperationException(RfqText.F("tooManyLines", 500));
                // The line is marked as typed and saved without suppliers. On failure the cached
                // rfqStore is cleared before the exception is rethrown.
                try { RfqLine line = original.AddLine("", query, "", 1m); line.Typed = true; RfqSave(false); }
                catch { rfqStore = null; throw; }
            }
            UpdateRfqFinderButtons();
            openDraft();
        }

        private void RfqAddFinderPart()
        {
            RfqRequireWrite();
            string[] part = RfqFinderPart();
            if (part == null) return;
            decimal qty = 1m;
            // Quiet mode skips the prompt and adds quantity 1.
            if (!Quiet.On)
            {
                // The prompt shows the number, plus " – name" when there is a name. A null result
                // means the user cancelled.
                string text = Prompt(RfqText.F("askQty", part[1] + (part[2].Length > 0 ? " – " + part[2] : "")), "1");
                if (text == null) return;
                if (!RfqTryQty(text, out qty)) { Warn(RfqText.T("badQty")); return; }
            }
            RfqAddPart(part[0], part[1], part[2], qty);
        }

        private void RfqAddList()
        {
            RfqAddListWithReview(
                delegate(string message) {
                    return Quiet.Box(this, message, RfqText.T("requestTitle"),
                        MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                });
        }

        /// <summary>
        /// Access is checked again here, the list lines are filtered and reviewed, the 500-line cap
        /// is checked, the lines are added and saved, and the summary is written to listSummary.
        /// </summary>
        private void RfqAddListWithReview(Func<string, DialogResult> review)
        {
            RequireFinderRead();
            PlanAccess.Require("purchasing");
            EmployeeAccess.Require("purchasing.write");
            RfqRequireWrite();
            List<ListRequestLine> lines = PartsListRequestLines();
            // Lines marked Several are counted as left out, while blank references are dropped
            // without being counted.
            List<ListRequestLine> addable = lines.Where(l => !l.Several && l.Reference.Trim().Length > 0).ToList();
            int skipped = lines.Count(l => l.Several);
            Func<ListRequestLine, string> keyOf = l => RfqStore.LineKey(l.Brand, l.Reference);
            if (addable.Count == 0)
            {
                listSummary.Text = skipped > 0 ? RfqLeftOutText(skipped) : RfqText.T("listNothing");
                return;
            }
            // Typed lines are deduplicated by key ignoring case for the review, so "ab 1" and "AB
            // 1" count once.
            List<ListRequestLine> typed =
                addable.Where(l => l.Typed).GroupBy(keyOf, StringComparer.OrdinalIgnoreCase).Select(g => g.First()).ToList();
            string nomatch = "";
            if (typed.Count > 0)
            {
                ImsStore guarded = ims; string folder = guarded.Folder;
                // The sample lists up to 8 entries, each capped at 80 characters (79 plus an
                // ellipsis), and adds " …" when there are more than 8.
                string sample = string.Join(", ", typed.Take(8)
                    .Select(l => (l.Brand + " " + l.Reference).Trim())
                    .Select(text => text.Length <= 80 ? text : text.Substring(0, 79) + "…").ToArray())
                    + (typed.Count > 8 ? " …" : "");
                DialogResult match = review(RfqText.F("reviewUnmatched", typed.Count, sample));
                // Yes keeps the typed lines and No drops them. Cancel or any other result adds
                // nothing.
                if (match != DialogResult.Yes && match != DialogResult.No) return;
                RequireFinderRead(); RfqRequireWrite();
                // If the workspace instance or folder changed during the review, the call throws
                // instead of writing to another workspace.
                if (!ReferenceEquals(guarded, ims) ||
                    !string.Equals(folder, ims.Folder, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException(RfqText.T("reviewWorkspaceChanged"));
                if (match == DialogResult.No)
                {
                    addable.RemoveAll(l => l.Typed);
                    nomatch = RfqText.F("unmatchedSkipped", typed.Count);
                    if (addable.Count == 0)
                    {
                        listSummary.Text = nomatch + (skipped > 0 ? " " + RfqLeftOutText(skipped) : "");
                        return;
                    }
                }
            }
            RfqStore rfq = Rfq();
            // The key set starts from the existing draft lines unless the draft was sent, so the
            // cap applies to the combined result. For example, 490 existing lines plus 15 new
            // ones, 5 of which are already present, makes 500 and passes.
            HashSet<string> unique = new HashSet<string>(rfq.DraftSent ? new string[0] :
                rfq.Draft.Lines.Select(line => RfqStore.LineKey(line.Brand, line.Reference)),
                StringComparer.OrdinalIgnoreCase);
            foreach (ListRequestLine line in addable) unique.Add(keyOf(line));
            if (unique.Count > 500) throw new InvalidOperationException(RfqText.F("tooManyLines", 500));
            int before = rfq.DraftSent ? 0 : rfq.Draft.Lines.Count;
            foreach (ListRequestLine l in addable)
            {
                RfqLine line = rfq.AddLine(l.Brand, l.Reference, l.Name, l.Qty);
                if (l.Typed) line.Typed = true;
            }
            RfqSave();
            UpdateRfqFinderButtons();
            // added is how much the draft grew, and merged is the number of distinct new keys
            // minus added. For example, 6 lines with 5 distinct keys that add 3 lines give merged
            // 2.
            int added = rfq.Draft.Lines.Count - before;
            int merged = addable.Select(keyOf).Distinct(StringComparer.OrdinalIgnoreCase).Count() - added;
            int typedDistinct = addable.Where(l => l.Typed).Select(keyOf).Distinct(StringComparer.OrdinalIgnoreCase).Count();
            listSummary.Text = RfqListAddedText(added, merged, typedDistinct, skipped, rfq.Draft.Lines.Count) +
                (nomatch.Length > 0 ? " " + nomatch : "");
        }

        /// <summary>
        /// The added part always appears. The merged, typed and left-out parts appear only when
        /// above zero, and a count of 1 uses its singular text.
        /// </summary>
        internal static string RfqListAddedText(int added, int already, int typed, int left, int total)
        {
            List<string> parts = new List<string>();
            parts.Add(added == 1 ? RfqText.F("listAddedOne", total) : RfqText.F("listAdded", added, total));
            if (already > 0) parts.Add(already == 1 ? RfqText.T("listMergedOne") : RfqText.F("listMerged", already));
            if (typed > 0) parts.Add(typed == 1 ? RfqText.T("listTypedOne") : RfqText.F("listTypedMany", typed));
            if (left > 0) parts.Add(RfqLeftOutText(left));
            return string.Join(" ", parts.ToArray());
        }

        private static string RfqLeftOutText(int count)
        {
            return count == 1 ? RfqText.T("listLeftOutOne") : RfqText.F("listLeftOut", count);
        }

        /// <summary>
        /// Counts three weekdays after the date, skipping Saturday and Sunday, and drops the time.
        /// Friday gives Wednesday and Wednesday gives Monday.
        /// </summary>
        internal static DateTime RfqDefaultReplyBy(DateTime today)
        {
            DateTime day = today.Date; int left = 3;
            while (left > 0)
            {
                day = day.AddDays(1);
                if (day.DayOfWeek != DayOfWeek.Saturday && day.DayOfWeek != DayOfWeek.Sunday) left--;
            }
            return day;
        }

        /// <summary>
        /// The finder path adds one line, saves with suppliers, and refreshes the count.
        /// </summary>
        private void RfqAddPart(string brand, string reference, string name, decimal qty)
        {
            RfqRequireWrite();
            Rfq().AddLine(brand, reference, name, qty);
            RfqSave();
            UpdateRfqFinderButtons();
        }

        private static bool RfqTryQty(string text, out decimal qty)
        {
            qty = 0m;
            // Null text is parsed as "". Any parse error except out of memory returns false.
            try { qty = ImsStore.ParseNumber(text ?? ""); }
            catch (Exception ex) { if (ex is OutOfMemoryException) throw; return false; }
            // Accepted quantities are greater than 0 and at most 1,000,000,000.
            return qty > 0m && qty <= 1000000000m;
        }

        private void ShowRfqRequest()
        {
            // Opening the request needs only read access.
            if (!RfqReadAllowed) throw new InvalidOperationException(RfqText.T("noAccess"));
            RfqWindowOnce("request", delegate
            {
                // The form is modal and is disposed when closed. The buttons are refreshed
                // afterwards because the line count may have changed.
                using (Form form = RfqBuildRequestForm()) { form.ShowDialog(this); }
            });
            UpdateRfqFinderButtons();
        }
        private Form RfqBuildRequestForm() { return RfqRequestFormFor(null, false); }
    }
}
