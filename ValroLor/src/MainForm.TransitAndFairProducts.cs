/*
 * Runs the transit tab and the fair product search on the main form. A typed number is resolved to
 * a carrier, reported in a coloured note and the status line, usually copied, and its tracking
 * page opened. Shipments become list rows whose columns are fitted to the page, and tracking on a
 * shipment can be closed or reopened. The fair side builds two value-carrying filter drop-downs,
 * runs the indexed search on a BackgroundWorker, merges saved suppliers into the results and
 * writes product evidence text. The guard flags trFitting, tkBusy, fairBusy and fairClosing stop
 * nested or overlapping runs, and FairCompleteOnUi carries worker results back to the UI thread.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace ValroLor
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Quiet mode (ShotFile set or Quiet.On) turns every warning box into status text, skips
        /// copying, and skips the check-digit question entirely. In that mode a wrong check digit
        /// goes ahead without asking.
        /// </summary>
        private void QuickTrackRun()
        {
            // Tracking read access is checked before anything is resolved.
            RequireTrackingRead();
            QuickTrackResult qr = QuickTrack.Resolve(trQuick.Text);
            bool quiet = ShotFile != null || Quiet.On;

            // Refuse puts the message in the note in red, then shows it in the status line when
            // quiet or as a warning box otherwise.
            Action<string> Refuse = delegate(string m)
            {
                QuickNote(m, true);
                if (quiet) { trStatus.Text = m; } else { Warn(m); }
            };
            // Accept puts the message in the status line and in the note in green.
            Action<string> Accept = delegate(string m)
            {
                trStatus.Text = m;
                QuickNote(m, false);
            };

            // Prefix used on every message when the number matched more than one candidate, for
            // example Several 3 gives L.F("tkQuickFirst", 3) in front of the text.
            string several = qr.Several > 1 ? L.F("tkQuickFirst", qr.Several) : "";
            // With no number found, the message is refused and focus goes back to the box for
            // retyping.
            if (qr.Message == "tkNoNumber") { Refuse(L.T("tkNoNumber")); trQuick.Focus(); return; }
            // Kind "X" is unresolved, and qr.Message is itself a format key filled with the shown
            // number.
            if (qr.Kind == "X") { Refuse(several + L.F(qr.Message, qr.Shown)); trQuick.Focus(); return; }
            // Any answer other than Yes stops here, before anything is copied or opened.
            if (qr.CheckDigitWrong && !quiet)
            {
                if (Quiet.Box(this, L.F("tkQuickBadCheck", qr.Shown, qr.Expected), "Harborline Tools",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) { return; }
            }

            // Read access is checked again after the question, before the number is copied or a
            // page opened.
            RequireTrackingRead();
            if (!quiet) { CopyText(qr.Number); }

            if (qr.Kind == "A") // air waybill: copied only, no page to open
            {
                Accept(several + L.F("tkCopied", qr.Shown));
                if (!quiet) { Quiet.Box(this, L.T("tkAirNoLink"), "Harborline Tools",
                        MessageBoxButtons.OK, MessageBoxIcon.Information); }
                return;
            }
            // The carrier's display name is used by the messages below.
            string line = Carriers.NameOf(qr.Carrier);
            // The status first says the number was copied, then Refuse adds the no-page message:
            // it overwrites the status when quiet, and otherwise the status keeps the copied text
            // while a warning box appears.
            if (qr.Message == "tkNoPage")
            {
                trStatus.Text = several + L.F("tkCopied", qr.Shown);
                Refuse(L.F("tkNoPage", line)); return;
            }
            // A number that needs no guessing gets the short message; other numbers get the
            // guessed-carrier message.
            if (qr.Message == "tkQuickOpenTT")
            {
                Accept(several + L.F("tkQuickOpenTT", qr.Shown));
            }
            else
            {
                // Alternatives lists other carriers that could match, and it is empty when there
                // are none.
                string also = qr.Alternatives.Length == 0 ? ""
                    : L.F("tkQuickAlso", string.Join(", ", qr.Alternatives.Select(Carriers.NameOf).ToArray()));
                // The guess reason names the box number when Kind is "C" and the bill of lading
                // otherwise.
                Accept(several
                    + L.F("tkQuickOpen", qr.Shown, line,
                          L.F("tkQuickGuess", L.T(qr.Kind == "C" ? "tkQuickByBox" : "tkQuickByBl"), also)));
            }
            // Only reached when nothing was refused and the number is not an air waybill.
            OpenPage(qr.Url);
        }

        // Green for a line we know, red for one we do not, grey when there is nothing to say.
        private void QuickNote(string text, bool refused)
        {
            // Nothing to do until the hint label exists.
            if (trQuickHint == null) { return; }
            // trQuickResult records whether a result is showing, and a null text means the idle
            // hint.
            trQuickResult = text != null;
            trQuickHint.ForeColor = text == null ? Color.DimGray : (refused ? Color.Firebrick : Color.DarkGreen);
            trQuickHint.Text = text ?? L.T("tkQuickHint");
            // The text width changed, so the row is sized again.
            LayoutQuickRow();
        }

        // Fit the note into the width that the label, the box and the button leave on the row.
        private void LayoutQuickRow()
        {
            Control row = trQuickHint == null ? null : trQuickHint.Parent;
            if (row == null || pgTransit == null) { return; }
            int clientW = pgTransit.DisplayRectangle.Width;
            // Widths under 100 are skipped and the note keeps its current size.
            if (clientW < 100) { return; }
            int fixedW = 0;
            // The fixed part of the row is the label, box and button widths plus their horizontal
            // margins.
            foreach (Control c in new Control[] { trLQuick, trQuick, trQuickB }) { fixedW += c.Margin.Horizontal + c.Width; }
            // Budget is the page width minus row padding, the note's own margins and 6 px.
            int budget = clientW - row.Padding.Horizontal - trQuickHint.Margin.Horizontal - 6;
            int free = budget - fixedW;
            int wanted = TextRenderer.MeasureText(trQuickHint.Text ?? "", trQuickHint.Font).Width + 2;
            // Example: budget 788 and fixedW 500 give free 288; since 288 >= 160, a 400 px note is
            // cut to 288. When free is under 160 the cap becomes the whole budget instead of a
            // squeezed width. The width never falls below 40, and the height is one line of text
            // plus 1.
            Size wantSize = new Size(Math.Max(40, Math.Min(wanted, free >= 160 ? free : budget)),
                TextRenderer.MeasureText("Ag", trQuickHint.Font).Height + 1);
            // Size is only assigned when it differs, which avoids a needless layout pass.
            if (trQuickHint.Size != wantSize) { trQuickHint.Size = wantSize; }
        }

        // Size each column the person has not set to its content. Spare width goes to the
        // shipment column; when too wide, columns are narrowed stage by stage down to floors.
        private void FitTransitColumns()
        {
            // trFitting stops a nested call while this one is setting widths.
            if (trList == null || trFitting
                || trList.ClientSize.Width < 100) { return; }
            trFitting = true;
            try
            {
                int n = trList.Columns.Count;
                int[] w = new int[n];
                for (int i = 0; i < n; i++)
                {
                    // Columns the person has resized keep their width.
                    if (trUserCols.Contains(i)) { w[i] = trList.Columns[i].Width; continue; }
                    // Ideal width is the header text plus 18, or the widest cell plus 14.
                    int ideal = TextRenderer.MeasureText(trList.Columns[i].Text, trList.Font).Width + 18;
                    foreach (ListViewItem item in trList.Items)
                        ideal = Math.Max(ideal, TextRenderer.MeasureText(item.SubItems[i].Text, trList.Font).Width + 14);
                    // Column 0 is capped at 420 and the others at ContactListLimit.
                    w[i] = Math.Min(ideal, i == 0 ? 420 : ContactListLimit); // no column needs a runaway width
                }
                int avail = trList.ClientSize.Width - 4;
                int total = w.Sum();
                // Spare width goes to column 0 only when the person has not sized it.
                if (total < avail && !trUserCols.Contains(0))
                {
                    w[0] += avail - total;                 // the shipment column takes the spare width
                }
                else if (total > avail)
                {
                    // Example: over 60, and in stage one column 0 has 200 against its floor 110
                    // (slack 90) and column 2 has slack 30, so capacity is 120 and take is 60.
                    // Column 0 loses ceil(60*90/120)=45 and column 2 loses 15, leaving over at 0.
                    int over = total - avail;
                    Func<string, int> ms = delegate(string s)
                    { return TextRenderer.MeasureText(s, trList.Font).Width + 14; };
                    int showF = Math.Max(110, ms("SHP-0000-0000 ..."));   // floors: "SHP-0000-0000" + sort arrow
                    int showC = Math.Max(70, ms("0000-00-00 ..."));
                    // Read down every item so the status column keeps room for its longest core text.
                    int showR = ReadableFairResults;
                    foreach (ListViewItem item in trList.Items)
                        showR = Math.Max(showR, ms(StatusCore(item.SubItems[5].Text) + " ..."));
                    showR = Math.Min(showR, w[5]);             // never wider than the column already is
                    // Each entry is a column index and its floor, and stages are tried in order
                    // until nothing is over.
                    int[][][] stages = new int[][][]
                    {
                        new int[][] { new int[] { 0, showF }, new int[] { 2, Math.Max(100, ms("MEDUA1234567")) },
                                      new int[] { 3, 100 },   new int[] { 4, 60 } },   // shipment, B/L, boxes and vessel first
                        new int[][] { new int[] { 8, showC } },                        // then the updated column
                        new int[][] { new int[] { 5, showR } },                         // then the status column
                        new int[][] { new int[] { 5, ReadableFairResults } }            // last: the floor, not zero
                    };
                    foreach (int[][] stage in stages)
                    {
                        // Columns the person sized take no part in shrinking.
                        List<int[]> elig = stage.Where(c => !trUserCols.Contains(c[0])).ToList();
                        int capacity = elig.Sum(c => Math.Max(0, w[c[0]] - c[1]));
                        int take = Math.Min(over, capacity);
                        // A stage with no slack above its floors is skipped.
                        if (take <= 0) { continue; }
                        foreach (int[] c in elig)
                        {
                            int slack = Math.Max(0, w[c[0]] - c[1]);
                            // Each column gives up its share of take in proportion to its slack.
                            // Rounding up can remove a pixel more than needed, but never more than
                            // that column's slack.
                            int d = Math.Min(slack, (int)Math.Ceiling(take * (double)slack / capacity));
                            w[c[0]] -= d;
                            over -= d;
                        }
                        if (over <= 0) { break; }
                    }
                }
                // Only changed widths are written back.
                for (int i = 0; i < n; i++)
                {
                    if (trList.Columns[i].Width != w[i]) { trList.Columns[i].Width = w[i]; }
                }
                // A horizontal scroll bar left from wider columns can stay once they fit; a redraw clears it.
                if (trList.IsHandleCreated && (GetWindowLong(trList.Handle, -16) & 0x100000) != 0 // GWL_STYLE, WS_HSCROLL
                    && w.Sum() <= trList.ClientSize.Width)
                {
                    trList.BeginUpdate();
                    trList.EndUpdate();
                }
            }
            finally { trFitting = false; }
        }

        // The part of a status before a trailing "  (...)" note.
        private static string StatusCore(string status)
        {
            // The last "  (" marks the note. For "Discharged  (vessel)" the result is
            // "Discharged"; a marker at position 0 or none leaves the text whole, and null gives
            // "".
            int open = (status ?? "").LastIndexOf("  (", StringComparison.Ordinal);
            return open <= 0 ? (status ?? "") : status.Substring(0, open);
        }

        /// <summary>
        /// Builds the nine cells in the order the columns are set: label, carrier, bill, boxes,
        /// route, last step, ETA, free-time clock and changed stamp. Tag keeps the shipment.
        /// </summary>
        private ListViewItem TransitItem(Shipment s, DateTime today)
        {
            ShipTracking t = s.Tracking;
            string label = s.Id + "  " + s.Name + "  [" + L.T("lcStatus_" + s.Status) + "]";
            // A guessed carrier is shown with a trailing " ?".
            string carrier = (t.Carrier ?? "") == "" ? "" : Carriers.NameOf(t.Carrier) + (IsGuess(t) ? " ?" : "");
            // The master bill wins, then the air waybill, then the house bill.
            string bl = (t.MasterBl ?? "") != "" ? t.MasterBl : ((t.Awb ?? "") != "" ? t.Awb : (t.HouseBl ?? ""));
            // Example: three boxes show as "3:  " plus the first number formatted, followed by "
            // ...".
            string boxes = t.Boxes.Count == 0 ? ""
                : t.Boxes.Count.ToString(LIC) + ":  " + Iso6346.Pretty(t.Boxes[0].Number)
                  + (t.Boxes.Count > 1 ? " ..." : "");
            string route = ((t.Vessel ?? "") + " " + (t.Voyage ?? "")).Trim();
            // Vessel "A" with Pod "X" gives "A -> X"; with only Pod set it gives "X", and the
            // arrow appears only when both sides are present.
            string to = route + ((t.Pod ?? "") != "" ? (route != "" ? " -> " : "") + t.Pod : "");
            string last = TrackCalc.LastStep(t);
            string moved = "";
            // The last step shows its name, the first 10 characters of its actual time, and its
            // source, with "typed" used for an empty or manual source.
            if (last != "")
            {
                TrackCalc.StepView v = TrackCalc.View(t, last);
                moved = L.T("tkM_" + last) + "  " + v.Actual.Substring(0, Math.Min(10, v.Actual.Length))
                        + "  (" + (v.Source == "" || v.Source == "manual" ? L.T("tkTyped") : v.Source) + ")";
            }
            string eta = TrackCalc.Eta(t);
            string drift;
            int d = TrackCalc.EtaDrift(t, out drift);
            // The ETA is cut to 10 characters and followed by the drift in days when the drift is
            // not zero.
            string etaCell = eta == "" ? "" : eta.Substring(0, Math.Min(10, eta.Length))
                             + (d != 0 ? "   " + L.F("tkDaysShort", d) : "");

            TrackClock w = TrackCalc.Worst(t, today);
            // With a worst clock, the cell shows the days over when Over is above zero and the
            // days left otherwise.
            string clock = w == null ? "" : (w.F.Over > 0 ? L.F("tkFreeOverShort", w.F.Over) : L.F("tkFreeLeftShort", w.F.Left));
            // Falls back to the shipment's Modified stamp and is cut to 16 characters.
            string chg = (t.Changed ?? "") != "" ? t.Changed : (s.Modified ?? "");
            if (chg.Length > 16) { chg = chg.Substring(0, 16); }

            ListViewItem it = new ListViewItem(new string[] { label, carrier, bl, boxes, to, moved, etaCell, clock, chg });
            it.Tag = s;
            // Per-cell colours below only show with this set to false.
            it.UseItemStyleForSubItems = false;
            // The tooltip lists the label, the last step and one line per box, with boxes that
            // have CheckAccepted set marked.
            it.ToolTipText = label + (moved != "" ? "\r\n" + moved : "")
                           + (t.Boxes.Count > 0 ? "\r\n" : "")
                           + string.Join("\r\n", t.Boxes.Select(delegate(TrackedBox b)
                                 { return Iso6346.Pretty(b.Number) + (b.CheckAccepted ? "  (" + L.T("tkBoxKeptBad") + ")" : ""); }).ToArray());

            // Finished or closed tracking greys every cell.
            bool done = t.Closed || TrackCalc.Done(t);
            if (done) { foreach (ListViewItem.ListViewSubItem c in it.SubItems) { c.ForeColor = Color.Gray; } }
            if (t.Boxes.Any(delegate(TrackedBox b) { return b.CheckAccepted; })) { it.SubItems[3].BackColor = CConfirm; }
            if (w != null)
            {
                // Level 3 shows white on red, level 2 gets the CConfirm background, and other
                // levels keep the default.
                int lvl = TrackCalc.Level(w);
                if (lvl == 3) { it.SubItems[7].ForeColor = Color.White; it.SubItems[7].BackColor = Color.Firebrick; }
                else if (lvl == 2) { it.SubItems[7].BackColor = CConfirm; }
            }
            // Only a positive drift is coloured.
            if (d > 0) { it.SubItems[6].ForeColor = Color.FromArgb(170, 95, 0); } // the ETA moved later
            return it;
        }

        // Open the shipment if needed and show its tracking tab.
        private void OpenFromTransit(string id)
        {
            // All three access checks come before any shipment is opened.
            RequireTrackingRead();
            PlanAccess.Require("landed");
            EmployeeAccess.Require("landed.read");
            // For a different shipment, unsaved edits are confirmed first, then the list is
            // refreshed on that id and the shipment opened. If the open did not land on the id,
            // nothing is switched.
            if (lcCur == null || lcCur.Id != id)
            {
                if (!ConfirmLeave()) { return; }
                RefreshShipmentList(id);
                OpenShipment(id);
                if (lcCur == null || lcCur.Id != id) { return; }
            }
            if (mainTabs.SelectedTab != pgLanded || lcTabs.SelectedTab != lcTabTrack)
            {
                // TabHold.Hold runs only when a tab change is about to happen.
                if (TabHold.Shown(mainTabs)) { TabHold.Hold(mainTabs); }
            }
            mainTabs.SelectedTab = pgLanded;
            lcTabs.SelectedTab = lcTabTrack;
        }

        // ----- پیگیری بسته شود / از سر گرفته شود -------------------------
        private void StopFollowing()
        {
            // Closes open tracking after a question, and reopens closed tracking without asking.
            Shipment pick = SelectedTransit();
            if (pick == null) { Warn(L.T("pickItem")); return; }
            bool already = pick.Tracking != null && pick.Tracking.Closed;
            string why = lcStore.TrackingWriteProblem();
            if (why != null) { Warn(why); return; } // checked before asking, so the answer is not thrown away
            if (!already && Quiet.Box(this, L.F("tkAskClose", pick.Id + "  " + pick.Name, L.T("tkTab")),
                    "Harborline Tools", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) { return; }
            try
            {
                bool open = lcCur != null && lcCur.Id == pick.Id;
                // Unsaved detail edits are noted before saving, so the saved state is only marked
                // when there were none.
                bool detailsDirty = open && (Dirty() || TrackDirty());
                // The stored record is reloaded and only its Closed flag changed, so the form's
                // unsaved tracking edits are not written.
                Shipment cur = lcStore.LoadTracking(pick.Id);
                if (cur.Tracking == null) { cur.Tracking = new ShipTracking(); }
                cur.Tracking.Closed = !already;
                // Changed is read back from cur after this call for the open copy.
                TrackChanged(cur.Tracking);
                lcStore.SaveTracking(pick.Id, cur.Tracking);   // only the tracking record is written
                if (open)
                {
                    lcCur.Tracking.Closed = !already;
                    // keep the open copy's change stamp in step with the saved record
                    lcCur.Tracking.Changed = cur.Tracking.Changed;
                    if (!detailsDirty) { MarkSaved(); } // the detail fields were untouched - do not ask about them
                    ShowTracking();
                }
            }
            catch (Exception x) { Warn(x.Message); }
            RefreshTransit();
        }

        // Re-label the transit page in the current language.
        private void ApplyTransitLanguage()
        {
            // Nothing to label until the transit page is built.
            if (pgTransit == null) { return; }
            pgTransit.Text = L.T("tkTab");
            trRefresh.Text = L.T("btnRefresh");
            trOpen.Text = L.T("tkOpen");
            trTrack.Text = L.T("tkTrack");
            trCopy.Text = L.T("tkCopyList");
            trClose.Text = L.T("tkCloseTracking");
            TransitButtons();
            trShowDone.Text = L.T("tkShowDone");
            trLLine.Text = L.T("tkLineFilter");
            trLSearch.Text = L.T("tkSearch");
            trLQuick.Font = new Font(UiFont(), 9F, FontStyle.Bold);
            trTrack.Font = new Font("Tahoma", 9F, FontStyle.Bold); // the one button a person is trying to find
            trLQuick.Text = L.T("tkQuickLabel");
            trQuickB.Text = L.T("tkQuickBtn");
            QuickNote(null, false);                       // put the idle hint back in the new language
            lcTip.SetToolTip(trQuick, L.T("tkQuickHint"));
            lcTip.SetToolTip(trQuickB, L.T("tkInternal"));
            lcTip.SetToolTip(trCopy, L.T("tkInternal"));
            SetColumns(trList, new string[] { "tkColShipment", "tkColLine", "tkColBl", "tkColBoxes", "tkColVessel", "tkColStatus", "tkColEta", "tkColFree", "tkColUpdated" });

            // The previous value is restored rather than false, so an outer busy state survives.
            // The flag is held while the carrier list is refilled.
            bool was = tkBusy;
            tkBusy = true;
            try
            {
                // The chosen carrier code is kept across the refill; index 0 is "all lines" with
                // code "".
                string line = trLine.SelectedIndex > 0 && trLine.SelectedIndex < trLineCodes.Count
                              ? trLineCodes[trLine.SelectedIndex] : "";
                trLine.Items.Clear();
                trLineCodes.Clear();
                trLine.Items.Add(L.T("tkAllLines"));
                trLineCodes.Add("");
                trLine.Width = Math.Max(140, TextRenderer.MeasureText(L.T("tkAllLines"), trLine.Font).Width + 28);
                // trLineCodes stays parallel to the items, holding carrier codes sorted by name
                // ignoring case.
                foreach (Carrier c in Carriers.All.OrderBy(delegate(Carrier x) { return x.Name; }, StringComparer.OrdinalIgnoreCase))
                {
                    trLine.Items.Add(c.Name);
                    trLineCodes.Add(c.Code);
                }
                // A carrier no longer listed gives IndexOf -1, which falls back to "all lines".
                trLine.SelectedIndex = Math.Max(0, trLineCodes.IndexOf(line));
            }
            finally { tkBusy = was; }
            // The list is redrawn only when the transit tab is showing.
            if (mainTabs != null && mainTabs.SelectedTab == pgTransit) { ShowTransit(); }
        }

        // Shut the fair search down before the form's components are disposed.
        protected override void Dispose(bool disposing)
        {
            // Runs before base disposal, and only on the disposing path.
            if (disposing) { FairShutdown(); }
            base.Dispose(disposing);
        }

        // The temporary tour needs a stable view of the optional advanced controls.

        private void FairPrepareProductTour()
        {
            // Only the first prepare records the original visibility, so repeated tours restore
            // the state from before the first one.
            if (!fairTourAdvancedOriginal.HasValue) { fairTourAdvancedOriginal = fairAdvancedFilters.Visible; }
            fairAdvancedFilters.Visible = true;
        }

        private void FairRestoreProductTour()
        {
            // The old visibility is restored only while the panel still exists, and the stored
            // value is then cleared.
            if (fairTourAdvancedOriginal.HasValue && fairAdvancedFilters != null
                    && !fairAdvancedFilters.IsDisposed) { fairAdvancedFilters.Visible = fairTourAdvancedOriginal.Value; }
            fairTourAdvancedOriginal = null;
        }

        // The drop-down filters hold a value per entry and show its caption.

        private static string FairFilterValue(ComboBox field)
        {
            // A null field or an item that is not a FairFilterChoice gives "".
            FairFilterChoice choice = field == null ? null : field.SelectedItem as FairFilterChoice;
            return choice != null ? choice.Value : "";
        }

        private Control FairBuildProductFilters()
        {
            FlowLayoutPanel bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true };
            // Two filters 230 px wide each, with their labels returned for relabelling.
            fairSupplierRole = FairProductFilter(bar, out fairSupplierRoleLabel, 230);
            fairEvidenceScope = FairProductFilter(bar, out fairEvidenceScopeLabel, 230);
            return bar;
        }

        private static ComboBox FairProductFilter(Control parent, out Label label, int width)
        {
            // A 48 px holder with a 23 px label docked at the top and the list docked at the
            // bottom.
            Panel holder = new Panel { Width = width, Height = 48, Margin = new Padding(0, 0, 8, 0) };
            label = new Label { Dock = DockStyle.Top, Height = 23, UseMnemonic = false };
            ComboBox field = new ComboBox
            {
                Dock = DockStyle.Bottom,
                DropDownStyle = ComboBoxStyle.DropDownList,
            };
            holder.Controls.Add(field);
            holder.Controls.Add(label);
            parent.Controls.Add(holder);
            return field;
        }

        private static void FairFillFilter(ComboBox field, IEnumerable<string> values, Func<string, string> caption)
        {
            // The chosen value is kept across the refill and reselected by value; otherwise the
            // first entry is chosen.
            string previous = FairFilterValue(field);
            field.BeginUpdate();
            try
            {
                field.Items.Clear();
                foreach (string value in values)
                {
                    int position = field.Items.Add(new FairFilterChoice
                    {
                        Value = value,
                        Caption = caption(value),
                    });
                    if (value == previous) { field.SelectedIndex = position; }
                }
                if (field.SelectedIndex < 0) { field.SelectedIndex = 0; }
            }
            finally { field.EndUpdate(); }
        }

        private void FairApplyProductLanguage()
        {
            fairWordsLabel.Text = L.T("fairUnifiedSearch");
            fairBrandLabel.Text = L.T("fairOptionalBrands");
            fairSupplierRoleLabel.Text = L.T("fairSupplierRole");
            fairEvidenceScopeLabel.Text = L.T("fairProductSource");
            // The "" entry comes first and means all, captioned by its own key.
            FairFillFilter(fairSupplierRole, new[] { "", "component_manufacturer", "oe_supplier",
                "authorized_distributor", "aftermarket_manufacturer", "reseller" },
                value => L.T(value == "" ? "fairAllSuppliers" : "fairRole_" + value));
            FairFillFilter(fairEvidenceScope, new[] { "", "fair_directory", "company_website" },
                value => L.T(value == "" ? "fairAllProductSources" : "fairScope_" + value));
            fairSearchButton.Text = L.T("fairSearchIndexed");
            fairEnrichButton.Text = L.T("fairEnrichWebsite");
            fairMoreFiltersButton.Text = L.T("fairMoreFilters");
            // Suggestions are loaded only once, when the source is still empty.
            if (fairWords.AutoCompleteCustomSource.Count == 0)
            {
                var source = new AutoCompleteStringCollection();
                source.AddRange(FairProducts.Suggestions("").ToArray());
                fairWords.AutoCompleteCustomSource = source;
            }
        }

        /// <summary>
        /// Runs complete on the UI thread. When closing or disposed it runs directly on the calling
        /// thread, so worker cleanup still happens.
        /// </summary>
        private void FairCompleteOnUi(Action complete)
        {
            if (fairClosing || IsDisposed) { complete(); return; }
            if (InvokeRequired)
            {
                // A hidden ShowDialog owner can reject BeginInvoke during shutdown.
                // Preserve worker cleanup even if its UI continuation can never run.
                try { BeginInvoke(complete); }
                catch (InvalidOperationException)
                {
                    // When BeginInvoke fails during shutdown, the continuation runs here;
                    // otherwise the error is rethrown.
                    if (fairClosing || IsDisposed) { complete(); }
                    else { throw; }
                }
                return;
            }
            complete();
        }

        private void FairDisposeStore()
        {
            // Exchange takes the store and clears the field in one step, so only one caller
            // disposes it.
            FairStore store = Interlocked.Exchange(ref fairStore, null);
            if (store != null) { store.Dispose(); }
        }

        // Search the local index in the background and merge in the saved suppliers.
        private void FairSearchIndexed()
        {
            // Ignored while a search runs or the form is closing.
            if (fairBusy || fairClosing) { return; }
            if (!FairRequirePremium()) { return; }
            // The date order is checked only when both dates are switched on.
            if (fairFrom.Checked && fairTo.Checked && fairFrom.Value.Date > fairTo.Value.Date)
            {
                FairMessage(L.T("fairInvalidDates")); return;
            }
            // Both stores must be open before the worker reads them.
            if (!FairEnsureStore() || !FairEnsureSavedStore()) { return; }
            fairLiveMode = false;
            FairSearchQuery query = FairQuery();
            fairBusy = true; fairLiveCancelled = false;
            FairMessage(L.T("fairSearchingIndexed")); FairUpdateActions();
            // DoWork reads fairStore and fairSavedStore off the UI thread, and completion returns
            // through FairCompleteOnUi.
            var worker = new BackgroundWorker();
            fairLiveWorker = worker;
            worker.DoWork += (sender, args) =>
            {
                var result = new FairIndexedResults { Rows = fairStore.Search(query),
                    Saved = fairSavedStore.List(query) };
                List<FairEdition> editions = fairStore.Editions();
                result.Editions = editions.Count;
                // Incomplete counts editions whose Completeness is anything but "complete".
                result.Incomplete = editions.Count(record => record.Completeness != "complete");
                args.Result = result;
            };
            worker.RunWorkerCompleted += (sender, args) => FairCompleteOnUi(() =>
            {
                // Busy state and the worker are cleared first, so even the closing path resets
                // them.
                fairBusy = false; fairLiveWorker = null; worker.Dispose();
                // When closing, the store is disposed and no UI is touched.
                if (fairClosing || IsDisposed) { FairDisposeStore(); return; }
                try
                {
                    // The premium check runs again once the search has finished.
                    if (!FairRequirePremium()) { return; }
                    if (args.Error != null) { FairFail(args.Error); return; }
                    if (fairLiveCancelled) { FairMessage(L.T("fairSearchCancelled")); return; }
                    var result = (FairIndexedResults)args.Result;
                    fairShown = result.Rows; fairSavedMode = false; fairLiveReport = null;
                    fairSavedRows.Clear(); fairSavedLegacyIds.Clear();
                    // A saved supplier matching a shown row marks it shortlisted and records its
                    // legacy id. Unmatched saved rows are added only while below the limit: with
                    // limit 100, 98 shown and three unmatched, two are added.
                    foreach (FairSavedSupplier saved in result.Saved)
                    {
                        FairResult current = fairShown.FirstOrDefault(
                            r => FairSameLocation(r, saved.Result));
                        if (current != null)
                        {
                            fairSavedLegacyIds[current] = current.Exhibitor.Id;
                            current.Shortlisted = true; fairSavedRows[current] = saved;
                        }
                        else if (fairShown.Count < query.Limit)
                        {
                            saved.Result.Shortlisted = true;
                            fairShown.Add(saved.Result); fairSavedRows[saved.Result] = saved;
                        }
                    }
                    FairRenderResults();
                    FairRefreshChangesBadge();
                    // The message joins the count, the coverage and any notes for hitting the
                    // limit or finding nothing.
                    FairMessage(L.F("fairResultCount", fairShown.Count) + " "
                            + L.F("fairCoverage", result.Incomplete, result.Editions)
                            + (fairShown.Count >= query.Limit ? " " + L.T("fairLimit") : "")
                            + (fairShown.Count == 0 ? " " + L.T("fairIndexedEmpty") : ""));
                    // A pending update outcome is shown after the count, and it is cleared in
                    // finally whatever happens.
                    if (fairUpdateOutcome != null) FairMessage(fairUpdateOutcome);
                }
                catch (Exception ex) { FairFail(ex); }
                finally { fairUpdateOutcome = null; FairUpdateActions(); }
            });
            // Actions are refreshed again once the worker has started.
            worker.RunWorkerAsync(); FairUpdateActions();
        }

        // Match saved rows to shown rows by the saved-supplier store's occurrence rule.
        private static bool FairSameLocation(FairResult a, FairResult b)
        {
            return FairSavedSupplierStore.SameOccurrence(a, b);
        }

        // The listed categories first, then each distinct product named in the evidence.
        private static string FairProductSummary(FairExhibitor row)
        {
            // Each product name is used, or its category id with underscores as spaces; empty ones
            // are dropped and repeats removed ignoring case.
            List<string> parts = row.Products.Select(p => p.Product.Length > 0
                ? p.Product : p.CategoryId.Replace('_', ' ')).Where(s => s.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // The listed categories go first, one by one, and the second Distinct drops any product
            // or category that repeats one.
            if (!string.IsNullOrWhiteSpace(row.Categories)) { parts.InsertRange(0, row.Categories.Split(';').Select(c => c.Trim()).Where(c => c.Length > 0)); }
            // Example: Categories "Brakes; Filters" with products "brakes" and "Pump" give
            // "Brakes; Filters; Pump".
            return string.Join("; ", parts.Distinct(StringComparer.OrdinalIgnoreCase).ToArray());
        }

        // The description, then each product and supplier role with its source.
        private static string FairProductEvidenceText(FairExhibitor row)
        {
            // Layout: the description and a blank line, a heading, then for each product its name,
            // part reference and source, the evidence text, the URL with its verified time, and a
            // blank line. Roles follow in the same form, and a closing scope note ends the text.
            var text = new System.Text.StringBuilder();
            if (!string.IsNullOrWhiteSpace(row.Description))
            {
                text.AppendLine(row.Description).AppendLine();
            }
            text.AppendLine(L.T("fairProductEvidence"));
            foreach (FairProductEvidence product in row.Products)
            {
                text.AppendLine((product.Product.Length > 0 ? product.Product
                        : product.CategoryId.Replace('_', ' '))
                        + (product.PartReference.Length > 0
                            ? " | " + product.PartReference : "")
                        + " — " + L.T("fairScope_" + product.Scope)).AppendLine(
                    product.EvidenceText).AppendLine(
                    product.EvidenceUrl + " | " + product.VerifiedUtc).AppendLine();
            }
            foreach (FairSupplierRoleEvidence role in row.SupplierRoles)
            {
                text.AppendLine(L.T("fairRole_" + role.Role) + " — "
                        + L.T("fairScope_" + role.Scope)).AppendLine(
                    role.EvidenceText).AppendLine(
                    role.EvidenceUrl + " | " + role.VerifiedUtc).AppendLine();
            }
            text.AppendLine(L.T("fairWebsiteScopeNote"));
            return text.ToString();
        }
    }
}
