/*
 * Runs the tracking pane of the main form: pasting container numbers, deleting a box, opening
 * carrier, port and vessel pages, showing and editing milestone steps, fitting the arrival line,
 * learning carrier prefixes, and drawing the issue list and journey marks. The tkBusy flag is set
 * while code fills the step grid and pickers, so the edit handlers that check it ignore events
 * raised by that filling. LoadStepEditor records the picker texts in tkPlanShown and tkActShown,
 * and StepDatesEdited compares against them so it only stores what the user changed. ShowEta
 * builds tkEtaTexts and FitEta picks the longest that fits. Step edits get or create a Milestone
 * through TrackCalc.Typed, mark it manual, call TrackChanged and refresh.
 */
using System; using System.IO; using System.Text; using System.Linq; using System.Collections.Generic; using System.Globalization; using System.Threading; using System.Threading.Tasks; using System.Drawing; using System.Drawing.Drawing2D; using System.Drawing.Printing; using System.Windows.Forms; using System.Diagnostics;

namespace ValroLor
{
    public partial class MainForm : System.Windows.Forms.Form
    {
        // ---------------------------- Ctrl+V pasting ------------------------
        // Free text goes straight in. What is rejected is loudly named.

        private void PasteBoxes()
        {
            if (lcCur == null) return;
            TrackFromScreen();
            string clip = "";
            // Reading the clipboard can throw when another process holds it; any failure leaves
            // the dialog empty.
            try { if (Clipboard.ContainsText()) clip = Clipboard.GetText(); } catch (Exception) { }

            string s;
            using (Form f = new Form())
            {
                f.Width = 460; f.Height = 330; f.Text = L.T("tkPasteBoxes");
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.StartPosition = FormStartPosition.CenterParent;
                f.MinimizeBox = false; f.MaximizeBox = false;
                Label lb = new Label(); lb.Left = 10; lb.Top = 8; lb.Width = 425; lb.Height = 32;
                lb.Text = L.T("tkPasteTitle");
                TextBox tb = new TextBox();
                tb.Left = 10; tb.Top = 42; tb.Width = 425; tb.Height = 200;
                tb.Multiline = true; tb.ScrollBars = ScrollBars.Vertical; tb.AcceptsReturn = true;
                // Clipboard text longer than 20000 characters is not preloaded, so the box starts
                // blank.
                tb.Text = clip.Length <= 20000 ? clip : "";
                Button ok = new Button(); ok.Text = "OK"; ok.Left = 270; ok.Top = 252; ok.Width = 80;
                ok.DialogResult = DialogResult.OK;
                Button no = new Button(); no.Text = L.T("btnCancel"); no.Left = 355; no.Top = 252; no.Width = 80;
                no.DialogResult = DialogResult.Cancel;
                f.Controls.AddRange(new Control[] { lb, tb, ok, no });
                // AcceptButton is cleared so Enter adds a line break in the multiline box instead
                // of closing; Escape maps to Cancel.
                f.AcceptButton = null; f.CancelButton = no;
                // Cancel or closing returns before anything is parsed; s only gets a value on OK.
                if (f.ShowDialog(this) != DialogResult.OK) return;
                s = tb.Text;
            }

            List<string> invalid;
            // BoxText.Split returns the recognised numbers and fills invalid with the pieces it
            // rejected.
            List<string> found = BoxText.Split(s, out invalid);
            // The words are for reporting, never for deciding.
            List<string> named = invalid.Distinct().Select(x => L.F("tkBoxBadShape", x)).ToList();
            int added = 0;
            // OtherBoxes is read once before the loop and shared by every AddBox call.
            Dictionary<string, string> other = OtherBoxes();
            // Distinct drops repeats within the paste, so added counts each accepted number at
            // most once.
            foreach (string n in found.Distinct())
            {
                if (AddBox(n, named, other)) added++;
            }
            // The count and the rejection messages go to BoxesAdded for the report.
            BoxesAdded(added, named, true);
        }

        // ---------------------------- Add / Delete --------------------------

        private TrackedBox CurrentBox()
        {
            // Gives the TrackedBox stored in the Tag of the current cell's row, or null when no
            // cell is current or the tag holds no box.
            return tkBoxes.CurrentCell == null ? null : tkBoxes.Rows[tkBoxes.CurrentCell.RowIndex].Tag as TrackedBox;
        }

        private void DeleteBox()
        {
            TrackedBox b = CurrentBox(); ShipTracking t = Tk;
            // Both a selected box and tracking data are required.
            if (b == null || t == null) { Warn(L.T("tkPickBox")); return; }
            // Anything but Yes leaves the list untouched.
            if (Quiet.Box(this, L.F("lcAskDelete", Iso6346.Pretty(b.Number)),
                "Brightmoor Tools", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            t.Boxes.Remove(b);
            // Reguess runs before ShowGuess, so the shown guess reflects the shorter list.
            TrackChanged(t);
            Reguess();
            ShowBoxes(); ShowGuess(); UpdateLanded();
        }

        // ---------------------------- Open a website ------------------------

        private void WhoOwns()
        {
            TrackedBox b = CurrentBox(); ShipTracking t = Tk;
            // With no selected row, the first box of the shipment is used.
            if (b == null && t != null && t.Boxes.Count > 0) b = t.Boxes[0];
            // The first four characters of the number choose the page, so shorter numbers are
            // refused.
            if (b == null || b.Number.Length < 4) { Warn(L.T("tkPickBox")); return; }
            OpenPage(Carriers.BicPage(b.Number.Substring(0, 4)));
        }

        // ---------------------------- Steps ---------------------------------

        private void ShowSteps()
        {
            // The previous tkBusy value is restored in finally, so a nested call does not clear a
            // flag an outer caller set.
            bool was = tkBusy; tkBusy = true;
            try
            {
                // The selected row index is kept to restore after the rebuild; 0 when nothing is
                // selected.
                int keep = tkSteps.CurrentCell != null ? tkSteps.CurrentCell.RowIndex : 0;
                tkSteps.Rows.Clear();
                ShipTracking t = Tk;
                // Returning inside try still restores tkBusy; the grid stays empty without
                // tracking.
                if (t == null) return;
                // One row per key in TrackCalc.Steps, in that order; the key in Tag maps a row
                // back to its step.
                foreach (string key in TrackCalc.Steps)
                {
                    int i = tkSteps.Rows.Add();
                    DataGridViewRow r = tkSteps.Rows[i];
                    r.Tag = key;
                    // These two steps get a grey step name.
                    if (key == "GATE_OUT_FULL" || key == "EMPTY_RETURNED") r.Cells["step"].Style.ForeColor = Color.DimGray;
                    FillStepRow(r);
                }
                // Selection is restored only when the old index still exists.
                if (keep >= 0 && keep < tkSteps.Rows.Count) tkSteps.CurrentCell = tkSteps.Rows[keep].Cells[0];
            }
            finally { tkBusy = was; }
        }

        private void FillStepRow(DataGridViewRow r)
        {
            // Also called for a single row after a date edit, so it sets its own busy guard.
            ShipTracking t = Tk; string key = r.Tag as string;
            if (t == null || key == null) return;
            TrackCalc.StepView v = TrackCalc.View(t, key);
            bool was = tkBusy; tkBusy = true;
            try
            {
                r.Cells["step"].Value = L.T("tkM_" + key);
                r.Cells["plan"].Value = v.Planned;
                // When v.Have is above zero the actual text gains a partial count, e.g. Have 2 and
                // Of 5 append the tkPartial text for 2 and 5.
                r.Cells["act"].Value = v.Have > 0 ? v.Actual + "  (" + L.F("tkPartial", v.Have, v.Of) + ")" : v.Actual;
                r.Cells["place"].Value = v.Place;
                r.Cells["note"].Value = v.Note;
                r.Cells["act"].Style.ForeColor = Color.DarkGreen;
                if (key == "ARRIVED") r.Cells["plan"].ToolTipText = L.T("tkColEta");
            }
            finally { tkBusy = was; }
        }

        private string CurrentStep()
        {
            return tkSteps.CurrentCell == null ? null : tkSteps.Rows[tkSteps.CurrentCell.RowIndex].Tag as string;
        }

        private void LoadStepEditor()
        {
            // Skipped while the finder tour navigates, before the grid exists, or while tkBusy, so
            // row changes made by ShowSteps load nothing.
            if (finderTourNavigating || tkSteps == null) return;
            if (tkBusy) return;
            string key = CurrentStep(); ShipTracking t = Tk;
            tkBusy = true;
            try
            {
                // Typed with false only reads an existing milestone and creates none.
                Milestone m = key == null || t == null ? null : TrackCalc.Typed(t, key, false);
                TrackCalc.StepView v = key == null || t == null ? null : TrackCalc.View(t, key);
                // Show what is there - the typed value first, the shown value when there is none.
                SetPicker(tkPlanD, m != null && m.Planned != "" ? m.Planned : (v != null ? v.Planned : ""));
                // The shown actual is used only when v.Have is 0, so a partial figure is not put
                // in the picker as a single date.
                SetPicker(tkActD, m != null && m.Actual != "" ? m.Actual : (v != null && v.Have == 0 ? v.Actual : ""));
                // StepDatesEdited compares against these texts to tell user changes from loaded
                // values.
                tkPlanShown = PickerText(tkPlanD); tkActShown = PickerText(tkActD);
            }
            finally { tkBusy = false; }
            // Runs outside the busy block, after both pickers hold their values.
            EnableStepPickers(key != null);
        }

        private void EnableStepPickers(bool on)
        {
            // Enabling is always immediate; disabling is immediate only when neither picker has
            // focus or the form has no handle yet.
            if (on || ((!tkPlanD.ContainsFocus && !tkActD.ContainsFocus) || !IsHandleCreated))
            {
                tkPlanD.Enabled = tkActD.Enabled = on;
                return;
            }

            // Never disable a picker whose own keyboard interaction is still running.
            BeginInvoke(new MethodInvoker(delegate()
            {
                // Checked again later, so the pickers stay enabled if a step is selected by then.
                if (CurrentStep() == null) tkPlanD.Enabled = tkActD.Enabled = false;
            }));
        }

        // blank = no tick shown, so the box reads as not yet recorded.
        internal static void SetPicker(DateTimePicker d, string v)
        {
            // The time is taken from characters 11 to 15 of a value shaped yyyy-MM-dd HH:mm;
            // shorter values get no time.
            DateTime? dt = TrackCalc.Date(v);
            DateTime tod = DateTime.MinValue; bool hasTime = v != null && v.Length >= 16 && DateTime.TryParseExact(v.Substring(11, 5), "HH:mm", LIC, DateTimeStyles.None, out tod);
            // Without a date the picker holds today so Value stays valid, but Checked stays false
            // and PickerText gives "".
            d.Value = (dt.HasValue ? dt.Value : DateTime.Today).Add(hasTime ? tod.TimeOfDay : TimeSpan.Zero);
            d.Checked = false;
            if (dt.HasValue) d.Checked = true;
        }

        internal static string PickerText(DateTimePicker d)
        {
            // An unchecked picker reads as empty, meaning not recorded.
            if (!d.Checked) return "";
            DateTime v = d.Value;
            // A time of exactly 00:00 comes back as the date alone.
            return v.TimeOfDay.Ticks == 0 ? v.ToString("yyyy-MM-dd", LIC) : v.ToString("yyyy-MM-dd HH:mm", LIC);
        }

        private bool StepDatesEdited()
        {
            // False means nothing was stored.
            if (finderTourNavigating || tkBusy || tkSteps == null || tkSteps.CurrentCell == null) return false;
            string key = CurrentStep(); ShipTracking t = Tk;
            if (key == null || t == null) return false;

            string plan = PickerText(tkPlanD), act = PickerText(tkActD);
            Milestone m = TrackCalc.Typed(t, key, false);
            string oldP = m == null ? "" : m.Planned ?? "", oldA = m == null ? "" : m.Actual ?? "";
            // A picker whose text differs from what was last shown replaces the stored value; an
            // untouched picker keeps the typed value, so a derived plan shown in it is never
            // written when only the actual changes.
            string np = plan != tkPlanShown ? plan : oldP, na = act != tkActShown ? act : oldA;
            // Shown texts update before the early return, so a repeated event does not apply the
            // same change twice.
            tkPlanShown = plan; tkActShown = act;
            if (np == oldP && na == oldA) return false;

            // A milestone is created only when there is something to store.
            if (m == null) m = TrackCalc.Typed(t, key, true);
            // Edited and Source "manual" mark the values as typed by hand.
            m.Planned = np; m.Actual = na; m.Edited = true; m.Source = "manual";
            TrackChanged(t);
            // Only the current row is refilled, then the arrival line and landed view.
            FillStepRow(tkSteps.Rows[tkSteps.CurrentCell.RowIndex]);
            ShowEta(); UpdateLanded();
            return true;
        }

        private void StepTextEdited(int rowIndex, int col)
        {
            ShipTracking t = Tk; string key = tkSteps.Rows[rowIndex].Tag as string;
            if (t == null || key == null) return;
            string name = tkSteps.Columns[col].Name;
            // Only the place and note columns are stored; edits in other columns are ignored.
            if (name != "place" && name != "note") return;
            // A null cell becomes empty after Trim.
            string v = Convert.ToString(tkSteps.Rows[rowIndex].Cells[col].Value ?? "").Trim();
            // Typed with true creates the milestone if missing, so even an empty text creates one.
            Milestone m = TrackCalc.Typed(t, key, true);
            if (name == "place") m.Place = v; else m.Note = v;
            m.Edited = true;
            m.Source = "manual";
            TrackChanged(t);
        }

        // ---------------------------- Arrival date --------------------------

        private void ShowEta()
        {
            if (tkEtaLabel == null) return;
            ShipTracking t = Tk;
            string eta = t == null ? "" : TrackCalc.Eta(t);
            // EtaDrift returns the days the arrival moved and, through saw, a value passed to the
            // badge text.
            string saw = ""; int drift = t == null ? 0 : TrackCalc.EtaDrift(t, out saw);
            string mainLine = eta == "" ? "" : L.F("tkEtaLine", eta);
            string badge = drift == 0 ? "" : L.F("tkEtaMoved", drift, saw);
            string small = drift == 0 ? "" : "  (" + L.F("tkDaysShort", drift) + ")";
            // The first ten characters give the date part when the arrival carries a time.
            string prefix = eta.Length > 10 ? eta.Substring(0, 10) : eta;
            // Choices run from longest to shortest for FitEta: three when there is no drift, five
            // when there is.
            List<string> choices = eta == "" ? new List<string>() : (drift == 0 ? new List<string> {
                mainLine, L.F("tkEtaShort", eta), L.F("tkEtaShort", prefix) } :
                new List<string> { mainLine + "     " + badge, mainLine + small, L.F("tkEtaShort", eta) + small, L.F("tkEtaShort", prefix) + small, L.F("tkEtaShort", prefix) });
            // Distinct removes repeats, e.g. when the arrival has no time the prefix equals the
            // arrival.
            tkEtaTexts = choices.Distinct().ToArray();
            // Each log entry reads seen, arrow, arrival, "-" for an empty arrival, with its source
            // in parentheses unless manual.
            string history = t == null || t.EtaLog.Count == 0 ? "" : L.T("tkEtaLogTip") + "\r\n" + string.Join("\r\n",
                t.EtaLog.Select(x => x.Seen + "  ->  " + (x.Eta == "" ? "-" : x.Eta) + (x.Source == "manual" ? "" : "  (" + x.Source + ")")).ToArray());
            string tip = eta == "" ? "" : mainLine + (badge != "" ? "\r\n" + badge : "");
            if (history != "") tip = (tip != "" ? tip + "\r\n\r\n" : "") + history;
            lcTip.SetToolTip(tkEtaLabel, tip);
            FitEta();
            // The journey is redrawn so TrackJourneyPaint shows the current date.
            if (lcJourney != null) lcJourney.Invalidate();
        }

        // The arrival line may use only the width the header leaves beside
        // the buttons. Longest first.
        private void FitEta()
        {
            if (tkEtaLabel == null || tkTop == null) return;
            // Room is the header width less the actions panel, the closed box and a 12 pixel
            // margin, e.g. 600 - 200 - 80 - 12 = 308.
            int room = tkTop.ClientSize.Width - tkActs.Width - tkClosedC.Width - 12;
            int pad = tkEtaLabel.Padding.Horizontal + 6;
            string text = "";
            // The loop stops at the first text that fits; if none fits, text is left at the last,
            // shortest one.
            foreach (string c in tkEtaTexts)
            {
                text = c;
                if (TextRenderer.MeasureText(c, tkEtaLabel.Font).Width + pad <= room) break;
            }
            // Width is the text width plus padding, capped at room and floored at 0; 0 when there
            // is no text.
            int width = text == "" ? 0 : Math.Max(0, Math.Min(room, TextRenderer.MeasureText(text, tkEtaLabel.Font).Width + pad));
            // Set only on change, to avoid needless relayout.
            if (tkEtaLabel.Text != text) tkEtaLabel.Text = text;
            if (tkEtaLabel.Width != width) tkEtaLabel.Width = width;
        }

        // ---------------------------- Track ---------------------------------

        // One number is tracked directly; several are offered in a menu.
        private void TrackShipment(Shipment s, Control anchor, Action<string> status)
        {
            RequireTrackingRead();
            // A shipment without tracking gets an empty ShipTracking, so no numbers are found.
            ShipTracking t = s.Tracking ?? new ShipTracking();
            // Each entry holds a kind, the number and the menu text: "C" for each box, "B" for the
            // master bill, "A" for the air waybill.
            List<string[]> numbers = new List<string[]>();
            foreach (TrackedBox b in t.Boxes) numbers.Add(new string[] { "C", b.Number, L.F("tkTrackBox", Iso6346.Pretty(b.Number)) });
            if ((t.MasterBl ?? "") != "") numbers.Add(new string[] { "B", Iso6346.Normalize(t.MasterBl), L.F("tkTrackBl", t.MasterBl) });
            if ((t.Awb ?? "") != "") numbers.Add(new string[] { "A", t.Awb.Trim(), L.F("tkTrackAwb", t.Awb.Trim()) });

            // With no number, the warning differs when only a house bill is known.
            if (numbers.Count == 0) { Warn((t.HouseBl ?? "") != "" ? L.T("tkHouseNote") : L.T("tkNoNumber")); return; }
            if (numbers.Count == 1) { TrackNumber(t, numbers[0][0], numbers[0][1], status); return; }

            ContextMenuStrip m = new ContextMenuStrip();
            // x holds the entry that each menu item's handler passes on.
            foreach (string[] n in numbers) { string[] x = n; m.Items.Add(x[2], null, delegate { TrackNumber(t, x[0], x[1], status); }); }
            // The menu opens just below the anchor control.
            m.Show(anchor, new Point(0, anchor.Height));
        }

        private void TrackNumber(ShipTracking t, string kind, string number, Action<string> status)
        {
            RequireTrackingRead();
            // The number is copied before any page opens, so it can be pasted on the carrier site.
            CopyText(number);
            // An air-waybill has no page standing in this program. Carrying the
            // number is the whole of the offer - not a dead link behind the button.
            if (kind == "A") { status(L.F("tkCopied", number)); Quiet.Box(this, L.T("tkAirNoLink"), "Brightmoor Tools", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            Carrier c = Carriers.Find(t.Carrier);
            // The last argument is true for box numbers; an empty link means the carrier has no
            // page for it.
            string link = Carriers.TrackLink(c, number, kind == "C");
            if (link == "") { status(L.F("tkCopied", number)); Warn(L.F("tkNoPage", c != null ? c.Name : t.Carrier)); return; }
            // When no carrier matches, a note is appended to the status.
            status(L.F("tkCopied", number) + (c == null ? "   " + L.T("tkNoLine") : ""));
            OpenPage(link);
        }

        private static void CopyText(string text)
        {
            if (Quiet.On) return;
            // The data stays after the program exits; the copy is retried 5 times at 100 ms, and a
            // failure is ignored.
            try { Clipboard.SetDataObject(text, true, 5, 100); } catch (Exception) { }
        }

        private void OpenPage(string url)
        {
            RequireTrackingRead();
            // No page is opened while taking screenshots or running quietly.
            if (ShotFile != null || Quiet.On) return;
            // On Windows before version 6.1 a note is shown once; tkXpNoted keeps it from
            // repeating.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version < new Version(6, 1) && !tkXpNoted)
            {
                tkXpNoted = true;
                Quiet.Box(this, L.T("tkXpBrowser"), "Brightmoor Tools", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }

            RequireTrackingRead();
            // If the shell cannot open the address, it is shown for copying instead.
            try { Process.Start(url); }
            catch (Exception) { ShowAddress(url); }
        }

        // When no browser can be started, show the address to copy.
        private void ShowAddress(string url)
        {
            using (Form f = new Form())
            {
                f.Width = 520; f.Height = 150; f.Text = "Brightmoor Tools";
                f.FormBorderStyle = FormBorderStyle.FixedDialog; f.StartPosition = FormStartPosition.CenterParent;
                f.MinimizeBox = false; f.MaximizeBox = false;
                Label lb = new Label(); lb.Left = 10; lb.Top = 10; lb.Width = 485;
                // The message is formatted with an empty argument and trimmed.
                lb.Text = L.F("tkOpenFailed", "").Trim();
                TextBox tb = new TextBox(); tb.Left = 10; tb.Top = 36; tb.Width = 485; tb.Text = url; tb.ReadOnly = true;
                Button ok = new Button(); ok.Text = "OK"; ok.Left = 415; ok.Top = 70; ok.Width = 80;
                ok.DialogResult = DialogResult.OK;
                f.Controls.AddRange(new Control[] { lb, tb, ok }); f.AcceptButton = ok; f.CancelButton = ok;
                // Selected and focused on Shown so it can be copied at once.
                f.Shown += delegate { tb.SelectAll(); tb.Focus(); };
                f.ShowDialog(this);
            }
        }

        private void FindVessel()
        {
            RequireTrackingRead();
            TrackFromScreen();
            ShipTracking t = Tk; if (t == null) return;
            // The IMO number is preferred over the vessel name.
            string name = (t.VesselImo ?? "") != "" ? t.VesselImo : (t.Vessel ?? "");
            if (name != "") { CopyText(name); SetTkStatus(L.F("tkCopied", name)); }
            OpenPage("https://www.vesselfinder.com/");
        }

        private void PortPage()
        {
            RequireTrackingRead();
            TrackFromScreen();
            ShipTracking t = Tk; if (t == null) return;
            if ((t.Pod ?? "") == "") { Warn(L.T("tkPodFirst")); return; }
            Port p = Ports.Find(t.Pod);
            // A port that is unknown or has no page gets a warning naming it.
            if (p == null || p.Page == "") { Warn(L.F("tkNoPortPage", p != null ? Ports.NameOf(p) : t.Pod)); return; }
            OpenPage(p.Page);
        }

        // ----------------------- the brain keeps what it is shown -----------

        private void LearnPrefixes()
        {
            ShipTracking t = Tk;
            // Learns only from a shipment with an id, a carrier chosen with basis "typed", and at
            // least one box.
            if (t == null || lcCur == null || (lcCur.Id ?? "") == "" || t.Carrier == "" || t.CarrierBasis != "typed" || t.Boxes.Count == 0) return;
            try
            {
                int n = LearnedPrefixes.Learn(ims, t.Carrier, t.Boxes.Select(delegate(TrackedBox b) { return b.Number; }), lcCur.Id);
                // The list reloads only when Learn reports new prefixes; any failure is ignored so
                // learning never interrupts.
                if (n > 0) LoadLearnedPrefixes();
            }
            catch (Exception) { }
        }

        private void LoadLearnedPrefixes()
        {
            // Cleared then refilled from the file in the ims folder; without ims it stays empty.
            Carriers.Learned.Clear();
            if (ims != null) Carriers.Learned.AddRange(LearnedPrefixes.Read(LearnedPrefixes.FileOf(ims.Folder)));
        }

        // ---------------------------- reading-list items ----------------------

        private void AddTrackIssues()
        {
            if (lcCur == null) return;
            // Stranded is true when there is no result or no DEST_STORAGE_DEMURRAGE expense has
            // state "other".
            bool stranded = lcRes == null || !lcRes.Expenses.Any(delegate(ExpenseResult x) { return x.E.Type == "DEST_STORAGE_DEMURRAGE" && x.State == "other"; });
            // Each issue's Level becomes the line's Clock, which sets its colour when drawn.
            foreach (TrackIssue f in TrackCalc.Issues(lcCur, DateTime.Today, stranded))
                lcIssues.Items.Add(new IssueLine { Text = f.Text, Clock = f.Level });
        }

        private void IssueDraw(object sender, DrawItemEventArgs e)
        {
            e.DrawBackground();
            if (e.Index >= 0 && e.Index < lcIssues.Items.Count)
            {
                object o = lcIssues.Items[e.Index]; var line = o as IssueLine;
                bool sel = (e.State & DrawItemState.Selected) != 0;
                LandedReadinessIssue issue = o as LandedReadinessIssue;
                // Selected rows use the highlight text colour. Issue lines: Clock 3 firebrick, 2
                // amber, else navy. Other items: navy for information, black for headings, dark
                // red otherwise.
                Color fg = sel ? SystemColors.HighlightText :
                    line == null
                        ? (issue != null && issue.Group == "information" ? Color.Navy
                            : issue != null && issue.Group == "heading" ? Color.Black
                            : Color.DarkRed) :
                        line.Clock == 3 ? Color.Firebrick :
                        line.Clock == 2 ? Color.FromArgb(170, 95, 0) :
                        Color.Navy;
                int textLeft = e.Bounds.Left + 2;
                if (line != null)
                {
                    // Clock glyph in the text colour.
                    Graphics g = e.Graphics;
                    SmoothingMode mode = g.SmoothingMode;
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    // The clock centre sits 6 pixels in and vertically centred; radius 5, one hand
                    // 3.5 up and one 2.5 right.
                    float cx = textLeft + 6, cy = e.Bounds.Top + e.Bounds.Height / 2f;
                    using (Pen pen = new Pen(fg, 1.3f))
                    {
                        g.DrawEllipse(pen, cx - 5f, cy - 5f, 10f, 10f);
                        g.DrawLine(pen, cx, cy, cx, cy - 3.5f);
                        g.DrawLine(pen, cx, cy, cx + 2.5f, cy);
                    }
                    // The previous smoothing mode is restored for the text.
                    g.SmoothingMode = mode;
                    // Text starts 15 pixels further right to clear the glyph.
                    textLeft += 15;
                }
                // The rectangle leaves room for the scrollbar, at least 10 pixels wide, with 4
                // pixels top and bottom; NoPrefix shows an ampersand as typed.
                TextRenderer.DrawText(e.Graphics, o.ToString(), e.Font,
                    new Rectangle(textLeft + 3, e.Bounds.Top + 4,
                        Math.Max(10, e.Bounds.Right - textLeft - SystemInformation.VerticalScrollBarWidth - 6), e.Bounds.Height - 8),
                    fg, TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
            }
            e.DrawFocusRectangle();
        }

        private void IssueExtent()
        {
            ReflowLandedIssues();
        }

        // Marks the furthest tracked step and the arrival date on the journey.
        private void TrackJourneyPaint(Graphics g, RectangleF[] rects, Font font, StringFormat sf)
        {
            ShipTracking t = lcCur != null ? lcCur.Tracking : null;
            if (t == null) return;
            // A tick in a blue ring on the furthest step reached.
            int m = TrackCalc.StageReached(t);
            if (m >= 0 && m < rects.Length)
            {
                RectangleF o = rects[m];
                // A 10 pixel circle near the top right corner, with a white tick drawn over it.
                using (SolidBrush fill = new SolidBrush(Color.FromArgb(30, 110, 220)))
                    g.FillEllipse(fill, o.Right - 15f, o.Top + 4f, 10f, 10f);
                using (Pen tick = new Pen(Color.White, 1.5f))
                    g.DrawLines(tick, new[] { new PointF(o.Right - 12.5f, o.Top + 9f), new PointF(o.Right - 10.5f, o.Top + 11f), new PointF(o.Right - 7.5f, o.Top + 6.5f) });
            }
            // Drawn only when the arrival parses as a date and at least five steps exist.
            DateTime? eta = TrackCalc.Date(TrackCalc.Eta(t));
            if (eta.HasValue && rects.Length > 4)
            {
                RectangleF o = rects[4];
                // The arrival date goes below the fifth step.
                float h = (float) Math.Ceiling(font.GetHeight()) + 2f;
                g.DrawString(L.F("tkEtaShort", eta.Value.ToString("dd/MM", LIC)), font, Brushes.Navy, new RectangleF(o.Left, o.Bottom + h + 4f, o.Width, h), sf);
            }
        }
    }
}
