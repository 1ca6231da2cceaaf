/*
 * Lays out the tracking tab and moves a shipment's tracking data between that tab's controls and
 * the current `ShipTracking`. `SizeBoxColumns` and `SizeStepColumns` set grid column widths.
 * `SizeBoxColumns` leaves `tkBoxGridW` for `FitTrackBody`, which then picks a side-by-side or
 * stacked layout and sizes the body. `ShowTracking` fills the controls from `Tk`, and
 * `TrackFromScreen` reads them back, comparing serialized XML before and after so that only real
 * edits stamp `Changed` and refresh the view. Carriers guessed from bill or box numbers are kept
 * apart from carriers the user picked, and containers go through ISO 6346 validation before they
 * join the list. `tkBusy` is raised while controls are filled so that change handlers ignore those
 * writes, and `tkFitting` and `tkRelayoutPosted` stop layout from re-entering itself.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace ValroLor {
    public partial class MainForm {
        // ---- 航线 / tabs / 布局 ---------------------------------------
        private void SizeBoxColumns() {
            // 集装箱列表的定宽列按内容定宽，备注列只给最小宽度。
            Font hf = tkBoxes.ColumnHeadersDefaultCellStyle.Font ?? tkBoxes.Font;
            Font cf = tkBoxes.DefaultCellStyle.Font ?? tkBoxes.Font;
            // `hw` measures a column's header text plus 7 px, and `cw` measures a sample cell
            // string plus 4 px; both use the grid's fonts, falling back to the grid font.
            Func<string, int> hw = k =>
                TextRenderer.MeasureText(tkBoxes.Columns[k].HeaderText, hf).Width + 7;
            Func<string, int> cw = s => TextRenderer.MeasureText(s, cf).Width + 4;

            // The notes column gets only a minimum: the larger of 30 px and its header width.
            int noteMin = Math.Max(30, hw("notes"));
            // Properties here and below are written only when they differ, so a layout that has
            // not changed causes no extra writes.
            if (tkBoxes.Columns["notes"].MinimumWidth != noteMin)
                tkBoxes.Columns["notes"].MinimumWidth = noteMin;

            // Each fixed width is the largest of the header width, the measured sample text and,
            // for three of the columns, a floor. Example: if the "size" header needs 40 px and
            // "40HC" measures 34 px, the column gets Max(48, 40) = 48.
            var def = new Dictionary<string, int> {
                { "num", Math.Max(hw("num"), cw("MSKU 123456 5")) },
                { "chk", Math.Max(56, Math.Max(hw("chk"), cw(L.T("tkBoxOk")))) },
                { "size", Math.Max(48, Math.Max(hw("size"), cw("40HC"))) },
                { "seal", Math.Max(64, Math.Max(hw("seal"), cw("TEST-0001"))) },
            };
            foreach (var kv in def)
                if (tkBoxes.Columns[kv.Key].Width != kv.Value) tkBoxes.Columns[kv.Key].Width = kv.Value;
            // `FitTrackBody` reads this total as the box grid's needed width, so it is current
            // only after `SizeBoxColumns` has run.
            tkBoxGridW = def.Values.Sum() + noteMin + 3;
        }
        /// <summary>
        /// Only the place column of the step grid is sized: it starts at the header width plus 8 px
        /// and widens to the widest of three sample codes.
        /// </summary>
        private void SizeStepColumns() {
            // 地点列要装得下 'CNSHA'；最宽 90，再长就让格子滚动。
            Font cf = tkSteps.DefaultCellStyle.Font ?? tkSteps.Font;
            int w = TextRenderer.MeasureText(tkSteps.Columns["place"].HeaderText,
                    tkSteps.ColumnHeadersDefaultCellStyle.Font ?? cf).Width + 8;
            foreach (var s in new[] { "CNSHA", "DZALG", "DZMOS" })
                w = Math.Max(w, TextRenderer.MeasureText(s, cf).Width + 8);
            // Example: a header that needs 70 px and a sample that needs 95 px give 95, which the
            // cap cuts to 90.
            w = Math.Min(w, 90);
            if (tkSteps.Columns["place"].Width != w) tkSteps.Columns["place"].Width = w;
        }
        /// <summary>
        /// Measures what the box grid, free-time panel and step grid need, then chooses stacked or
        /// side-by-side. It sets `tkMid`'s column and row styles and `tkBody`'s bounds, repeating
        /// until those bounds stop changing.
        /// </summary>
        private void FitTrackBody() {
            // The method skips work when there is no body, when it is already running
            // (`tkFitting`), or when the tab is under 200 px wide.
            if (tkBody == null || tkFitting || lcTabTrack.ClientSize.Width < 200) return;
            // The starting bounds are kept so the end of the method can tell whether the fit
            // changed anything.
            var was = tkBody.Bounds;
            tkFitting = true;
            try {
                // 列头高度按当前列宽换行（WordBreak）后的文字算出来，
                // DataGridView 自己不会按换行后的内容长高。
                Font hdrF = tkBoxes.ColumnHeadersDefaultCellStyle.Font ?? tkBoxes.Font;
                int noteMin = tkBoxes.Columns["notes"].MinimumWidth;
                int gridW = tkBoxGridW;
                int sb = SystemInformation.VerticalScrollBarWidth;
                // Header height starts at 22 px. Each header is measured word-wrapped at its
                // column width minus 5 (the notes column uses its minimum), plus 8. Example: a
                // header that wraps to two 15 px lines needs 38 px.
                int hdrH = 22;
                foreach (DataGridViewColumn gc in tkBoxes.Columns)
                    hdrH = Math.Max(hdrH, TextRenderer.MeasureText(gc.HeaderText, hdrF,
                        new Size(Math.Max(20, (gc.Name == "notes" ? noteMin : gc.Width) - 5), 0),
                        TextFormatFlags.WordBreak | TextFormatFlags.NoPadding).Height + 8);
                if (tkBoxes.ColumnHeadersHeight != hdrH) tkBoxes.ColumnHeadersHeight = hdrH;

                // `chrome` is the part of the free-time panel's width that its display rectangle
                // does not cover.
                int chrome = tkFree.Width - tkFree.DisplayRectangle.Width;
                // The left side must fit the free-time table plus chrome plus 4, and also the box
                // grid width (at least 350) plus 3.
                int leftNeed = Math.Max(tkFreeTable.GetPreferredSize(Size.Empty).Width + chrome + 4, Math.Max(350, gridW) + 3);
                // The timeline width counts the step note column at its minimum, because that
                // column can give up width.
                int timeline = 3 + tkSteps.Columns.Cast<DataGridViewColumn>()
                    .Sum(c => c.Name == "note" ? c.MinimumWidth : c.Width);
                // `plan(stack, ww)` returns the left width, the free-time panel height, the total
                // body height and the height of the lower right block. Side by side, the left
                // width is two fifths of `ww`, capped so the timeline fits, but never below
                // `leftNeed`. Example: `ww` = 1000, timeline = 500 and `leftNeed` = 420 give
                // Min(400, 494) = 400, raised to 420.
                Func<bool, int, int[]> plan = (stack, ww) => {
                    int lw = stack ? ww : Math.Max(leftNeed, Math.Min(ww * 2 / 5, ww - 6 - timeline));
                    // The inner width loses the 3 px right margin when side by side, plus the
                    // panel chrome.
                    int iw = lw - (stack ? 0 : 3) - chrome;
                    int rulesExtra = tkRules.GetPreferredSize(new Size(Math.Max(60, iw), 0)).Height;
                    int freeExtra = tkFree.Height - tkFree.DisplayRectangle.Height;
                    int tableNat = tkFreeTable.GetPreferredSize(new Size(iw, 0)).Height;
                    int leftH = freeExtra + tableNat + rulesExtra + 2;
                    // `rightW` holds a height: box bar, grid header, two box rows and 3 px on top
                    // of the left panel's height.
                    int rightW = tkBoxBar.GetPreferredSize(new Size(lw, 0)).Height + hdrH
                        + 2 * tkBoxes.RowTemplate.Height + 3 + leftH;
                    // The step grid is sized for its header plus ten rows.
                    int rightH = tkSteps.ColumnHeadersHeight + 10 * tkSteps.RowTemplate.Height + 3;
                    // `rightBottomW` is also a height: the pick bar wrapped at the right-hand
                    // width, plus the step grid.
                    int rightBottomW = tkPickBar.GetPreferredSize(new Size(stack ? ww : ww - lw - 6, 0)).Height + rightH;
                    int headH = tkHead.GetPreferredSize(new Size(ww, 0)).Height;
                    // When stacked, the two blocks add up with a 6 px gap; side by side, the
                    // taller block decides the height.
                    int rbH = headH + (stack ? rightW + 6 + rightBottomW : Math.Max(rightW, rightBottomW)) + 2;
                    return new[] { lw, leftH, rbH, rightBottomW };
                };
                // Resizing the body can show or hide the tab's vertical scrollbar, which changes
                // the client width, so the fit repeats up to four times and stops once the bounds
                // match.
                for (int pass = 0; pass < 4; pass++) {
                    int showH = lcTabTrack.ClientSize.Height;
                    // `fullW` adds back the scrollbar width when the bar is visible, giving the
                    // width the tab would have without it.
                    int fullW = lcTabTrack.ClientSize.Width
                        + (lcTabTrack.VerticalScroll.Visible ? sb : 0);
                    // The layout stacks when the left need plus 6 plus the timeline exceeds the
                    // available width. That width is the full width if the side-by-side plan fits
                    // the visible height, otherwise it loses a scrollbar. Example: with `fullW`
                    // 1000, `sb` 17 and a need of 986, a plan that is too tall leaves 983, so the
                    // layout stacks.
                    bool wantStack = leftNeed + 6 + timeline
                        > (plan(false, fullW)[2] <= showH ? fullW : fullW - sb);
                    int innerW = lcTabTrack.ClientSize.Width;
                    int[] p = plan(wantStack, innerW);
                    tkMid.SuspendLayout();
                    // `tkRight` moves only when the mode flips. Stacked, it sits under `tkLeft` at
                    // column 0, row 1, with a 6 px top margin; side by side, the 3 px margins
                    // split the gap between the two.
                    if (wantStack != tkStacked) {
                        tkStacked = wantStack;
                        tkMid.SetCellPosition(tkRight,
                            new TableLayoutPanelCellPosition(wantStack ? 0 : 1, wantStack ? 1 : 0));
                        tkLeft.Margin = wantStack ? new Padding(0) : new Padding(0, 0, 3, 0);
                        tkRight.Margin = wantStack ? new Padding(0, 6, 0, 0) : new Padding(3, 0, 0, 0);
                    }
                    // Stacked: column 0 takes 100 percent, column 1 auto-sizes at 0, and row 1
                    // gets the lower block height plus 6. Side by side: column 0 is fixed at the
                    // planned left width, column 1 takes the rest, and row 1 is 0.
                    var cs0 = tkMid.ColumnStyles[0]; var cs1 = tkMid.ColumnStyles[1];
                    var rs1 = tkMid.RowStyles[1];
                    if (cs0.SizeType != (wantStack ? SizeType.Percent : SizeType.Absolute))
                        cs0.SizeType = wantStack ? SizeType.Percent : SizeType.Absolute;
                    if (cs0.Width != (wantStack ? 100 : (float)p[0])) cs0.Width = wantStack ? 100 : p[0];
                    if (cs1.SizeType != (wantStack ? SizeType.AutoSize : SizeType.Percent))
                        cs1.SizeType = wantStack ? SizeType.AutoSize : SizeType.Percent;
                    if (cs1.Width != (wantStack ? 0 : (float)100)) cs1.Width = wantStack ? 0 : 100;
                    if (rs1.Height != (wantStack ? p[3] + 6 : (float)0)) rs1.Height = wantStack ? p[3] + 6 : 0;
                    // Layout is resumed and applied here, before the free-time panel height and
                    // body bounds are set.
                    tkMid.ResumeLayout(true);
                    if (tkFree.Height != p[1]) tkFree.Height = p[1];
                    // Placing the body at `AutoScrollPosition` keeps it aligned with the tab's
                    // current scroll offset.
                    var sp = lcTabTrack.AutoScrollPosition;
                    // The body is never shorter than the visible area, so it always fills the tab.
                    var want = new Rectangle(sp.X, sp.Y, innerW, Math.Max(showH, p[2]));
                    if (tkBody.Bounds == want) break;
                    tkBody.Bounds = want;
                }
                FitEta();
            } finally { tkFitting = false; }
            // 尺寸确实变了：tab 面板的自动滚动区要按新尺寸重算。这里不同步算，
            // 而是只挂一次下一轮的重新布局（BeginInvoke），避免布局自激。
            if (tkBody.Bounds != was && !tkRelayoutPosted && lcTabTrack.IsHandleCreated) {
                tkRelayoutPosted = true;
                lcTabTrack.BeginInvoke((MethodInvoker)(() => {
                    // The flag is cleared before refitting, so the nested fit can post again if it
                    // moves the body once more.
                    tkRelayoutPosted = false;
                    if (lcTabTrack.IsDisposed) return;
                    lcTabTrack.PerformLayout();
                    FitTrackBody();
                }));
            }
        }

        // ---- 追踪页：推断出的船司与自己选的区分开 ----
        private static bool IsGuess(ShipTracking t) {
            // A carrier counts as guessed only when both the carrier and its basis are set and the
            // basis is not "typed", which marks a carrier the user chose.
            return t != null && (t.Carrier ?? "") != "" && (t.CarrierBasis ?? "") != "" && t.CarrierBasis != "typed";
        }
        private void SetTkStatus(string msg) { if (tkStatus != null) tkStatus.Text = msg; }
        private void TrackChanged(ShipTracking t) {
            // The stamp has minute precision and is formatted with `LIC`.
            t.Changed = DateTime.Now.ToString("yyyy-MM-dd HH:mm", LIC);
        }
        /// <summary>
        /// With no current shipment or no saved snapshot, this reports not dirty.
        /// </summary>
        private bool TrackDirty() {
            // 脏比较用序列化后的 XML 和上次保存的快照比。
            return lcCur != null && lcSavedTrack != null
                && !LandedStore.TrackingXml(lcCur.Tracking).SequenceEqual(lcSavedTrack);
        }
        /// <summary>
        /// When `Tk` is null, a blank `ShipTracking` is shown so that every control is cleared.
        /// </summary>
        private void ShowTracking() {
            if (lcTabTrack == null) return;
            // Filing needs a saved shipment id, `Version` 4 or lower, a store that reports no
            // write problem, and the plan and employee permissions for shipments.
            if (tkFileButton != null) tkFileButton.Enabled = lcCur != null && !string.IsNullOrEmpty(lcCur.Id)
                && lcCur.Version <= 4 && lcStore != null && lcStore.TrackingWriteProblem() == null
                && PlanAccess.Has("shipments")
                && EmployeeAccess.Has("shipments.read")
                && EmployeeAccess.Has("shipments.write");
            if (tkLinkButton != null) tkLinkButton.Enabled = tkFileButton.Enabled;
            var t = Tk ?? new ShipTracking();
            // The previous busy value is restored, not false, so a call made while the form is
            // already busy stays busy.
            bool wasBusy = tkBusy; tkBusy = true;
            try {
                FillLineCombo(t.Carrier);
                tkMaster.Text = t.MasterBl; tkHouse.Text = t.HouseBl;
                tkBooking.Text = t.Booking; tkAwbBox.Text = t.Awb;
                tkFwd.Text = t.Forwarder;
                tkPolBox.Text = t.Pol;
                // The route display is used when the stored discharge location matches the code;
                // otherwise the code's port display is used.
                tkPod.Text = LandedRoute.Matches(t.DischargeLocation, t.Pod) ? LandedRoute.Display(t.DischargeLocation, t.Pod) : Ports.DisplayForStored(t.Pod);
                SelectCountry(tkPodCountry, LandedRoute.DischargeCountry(lcCur));
                FillPodList();
                tkVesselBox.Text = t.Vessel; tkVoyage.Text = t.Voyage; tkImoBox.Text = t.VesselImo;
                tkDemDays.Text = DaysText(t.DemurrageDays); tkDetDays.Text = DaysText(t.DetentionDays);
                tkStoDays.Text = DaysText(t.StorageDays);
                tkDemRate.Text = RateBox(t.DemurrageRate); tkDetRate.Text = RateBox(t.DetentionRate);
                tkStoRate.Text = RateBox(t.StorageRate); tkRateCur.Text = t.RateCurrency;
                tkCombinedC.Checked = t.CombinedDnD; tkFirstDayC.Checked = t.FirstDayCounts;
                tkSource.Text = t.FreeTimeSource; tkClosedC.Checked = t.Closed;
                ShowBoxes(); ShowSteps();
            } finally { tkBusy = wasBusy; }
            // Detention inputs are disabled while combined D&D is checked; `TrackFromScreen`
            // applies the same rule.
            tkDetDays.Enabled = tkDetRate.Enabled = !t.CombinedDnD;
            LoadStepEditor(); ShowGuess(); ShowEta();
            SetTkStatus(string.IsNullOrEmpty(Carriers.LoadError) ? "" : L.T("tkCarrierDirectoryProblem"));
            Port tkp = Ports.Find(t.Pod);
            lcTip.SetToolTip(tkPod, PortReferenceTip(tkp));
        }
        /// <summary>
        /// A negative day count means unset and shows as blank; `ReadDays` turns blank back into
        /// -1.
        /// </summary>
        private static string DaysText(int d) { return d < 0 ? "" : d.ToString(LIC); }
        /// <summary>
        /// A rate of 0 or less shows blank; `ReadRateBox` turns blank back into 0.
        /// </summary>
        private static string RateBox(decimal v) { return v > 0 ? Plain(v) : ""; }
        private void FillLineCombo(string code) {
            bool was = tkBusy; tkBusy = true;
            try {
                // `tkLine` items and `tkLineCodes` are parallel lists: index 0 is the "none" entry
                // with code "", and carriers follow sorted by name, ignoring case.
                tkLine.Items.Clear(); tkLineCodes.Clear();
                tkLine.Items.Add(L.T("tkLineNone")); tkLineCodes.Add("");
                foreach (var x in Carriers.All.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase)) {
                    tkLine.Items.Add(x.Name); tkLineCodes.Add(x.Code);
                }
                int i = tkLineCodes.IndexOf(code ?? "");
                // A code missing from the directory is appended as "code ?" and selected, so the
                // stored value stays visible. Example: "XYZ" appears as "XYZ ?".
                if (i < 0) { tkLine.Items.Add(code + " ?"); tkLineCodes.Add(code); i = tkLineCodes.Count - 1; }
                tkLine.SelectedIndex = i;
            } finally { tkBusy = was; }
        }
        // 推断出的船司要显示推断理由，并提供“确认”按钮。
        private void ShowGuess() {
            var t = Tk; bool g = IsGuess(t);
            tkConfirmB.Visible = g;
            tkGuess.Text = g ? L.F("tkCarrierGuess", BasisText(t), Carriers.NameOf(t.Carrier)) : "";
            // An italic font is created only when the current one is not already italic.
            if (g && (tkGuess.Font == null || !tkGuess.Font.Italic))
                tkGuess.Font = new Font(Font, FontStyle.Italic);
            tkLine.Invalidate();
        }
        private string BasisText(ShipTracking t) {
            // box-learned 分两种情况：箱号分属几家船司时列出全部候选。
            var hits = Carriers.Guess(t.MasterBl, t.Boxes.Select(b => b.Number));
            var others = string.Join(", ", hits.Alternatives.Select(Carriers.NameOf).ToArray());
            switch (t.CarrierBasis) {
                case "bl-prefix": return L.T("tkBasis_bl-prefix");
                // A shape-based guess lists the alternatives when there are any; otherwise it uses
                // the general format text.
                case "bl-shape": return others != "" ? L.F("tkBasis_bl-shape", others) : L.T("tkBasis_bl-format");
                case "box-verified": return L.T("tkBasis_box-verified");
                // For a box-learned guess, alternatives mean the box numbers point at several
                // carriers, so the chosen code and the others are listed together.
                case "box-learned": return hits.Alternatives.Length > 0
                    ? L.F("tkBasis_box-mixed", Carriers.NameOf(hits.Code) + ", " + others)
                    : L.F("tkBasis_box-learned", hits.Ref);
                default: return "";
            }
        }
        // 提单号或箱号变了，重新推断船司（自己选的船司不动）。
        private void Reguess() {
            var t = Tk; if (t == null || t.CarrierBasis == "typed") return;
            var g = Carriers.Guess(t.MasterBl, t.Boxes.Select(b => b.Number));
            // The method stops when the guessed code is unchanged and either nothing was guessed
            // or the basis is the same.
            if (g.Code == t.Carrier && (g.Code == "" || g.Basis == t.CarrierBasis)) return;
            // When no carrier is guessed, the basis is cleared.
            t.Carrier = g.Code; t.CarrierBasis = g.Code == "" ? "" : g.Basis;
            FillLineCombo(t.Carrier); ShowGuess();
        }
        private void LineChosen() {
            // 程序化切换或正在填控件时不当作用户选择。
            if (finderTourNavigating || tkBusy) return;
            var t = Tk; if (t == null) return;
            // An index outside the parallel code list is ignored.
            int i = tkLine.SelectedIndex; if (i < 0 || i >= tkLineCodes.Count) return;
            string code = tkLineCodes[i];
            if (code == t.Carrier && (code == "" || t.CarrierBasis == "typed")) return;   // 没动
            // Choosing "none" clears the basis; any other choice is marked "typed" so `Reguess`
            // leaves it alone.
            t.Carrier = code; t.CarrierBasis = code == "" ? "" : "typed";
            TrackChanged(t); ShowGuess(); UpdateLanded();
        }
        // 从控件写回 Tracking —— 只在追踪模块里做（其它页签绝不碰它）
        private bool TrackFromScreen() {
            // Returns true when the tracking fields changed or step dates were edited; returns
            // false while the form is busy or navigating.
            if (finderTourNavigating) return false;
            var t = Tk;
            if (t == null || tkBusy || lcTabTrack == null) return false;
            // Step edits are checked first, so they are reported even when no tracking field
            // changed.
            bool stepsEdited = StepDatesEdited();
            // 变更判断用写回前后的序列化 XML 比，重复写回不算变更。
            string before = Convert.ToBase64String(LandedStore.TrackingXml(t));
            // The old master bill is kept so the carrier is guessed again only when that number
            // changes.
            string beforeBl = t.MasterBl;
            // 单证号一律去空白并转大写。
            Func<TextBox, string> biz = x => x.Text.Trim().ToUpperInvariant();
            t.MasterBl = biz(tkMaster);
            t.HouseBl = biz(tkHouse);
            // Booking, AWB and forwarder are only trimmed; their case is kept.
            t.Booking = tkBooking.Text.Trim();
            t.Awb = tkAwbBox.Text.Trim();
            t.Forwarder = tkFwd.Text.Trim();
            string prevPol = t.Pol, prevPod = t.Pod;
            t.Pol = biz(tkPolBox); t.Pod = PodOf(tkPod.Text);
            // Location snapshots are rebuilt only when the code changed. An unknown POL becomes a
            // manual entry with the origin country; a known one is snapshotted. For the POD, the
            // discharge country is overwritten only when the port is found.
            if (t.Pol != prevPol) { var p=Ports.Find(t.Pol); t.LoadingLocation = p==null ? LandedRoute.Manual(t.Pol, lcCur.OriginCountry, "port") : LandedRoute.SnapshotPort(p); }
            if (t.Pod != prevPod) { var p=Ports.Find(t.Pod); t.DischargeLocation = p==null ? LandedRoute.Manual(t.Pod, LandedRoute.DischargeCountry(lcCur), "port") : LandedRoute.SnapshotPort(p);
                if (p != null) t.DischargeCountry = p.CountryCode; }
            t.Vessel = tkVesselBox.Text.Trim(); t.Voyage = tkVoyage.Text.Trim(); t.VesselImo = tkImoBox.Text.Trim();
            // Each reader receives the current value as its fallback for blank-equal echoes and
            // bad input.
            t.DemurrageDays = ReadDays(tkDemDays, t.DemurrageDays);
            t.DetentionDays = ReadDays(tkDetDays, t.DetentionDays);
            t.StorageDays = ReadDays(tkStoDays, t.StorageDays);
            t.DemurrageRate = ReadRateBox(tkDemRate, t.DemurrageRate);
            t.DetentionRate = ReadRateBox(tkDetRate, t.DetentionRate);
            t.StorageRate = ReadRateBox(tkStoRate, t.StorageRate);
            t.RateCurrency = tkRateCur.Text.Trim().ToUpperInvariant();
            t.FreeTimeSource = tkSource.Text.Trim();
            t.CombinedDnD = tkCombinedC.Checked; t.FirstDayCounts = tkFirstDayC.Checked; t.Closed = tkClosedC.Checked;
            tkDetDays.Enabled = tkDetRate.Enabled = !t.CombinedDnD;
            // 没有变化就不标记修改时间，也不刷新。
            if (Convert.ToBase64String(LandedStore.TrackingXml(t)) == before) return stepsEdited;
            TrackChanged(t);
            // `Reguess` runs before `ShowGuess`, so the label shows the new guess.
            if (t.MasterBl != beforeBl) Reguess();
            ShowGuess(); ShowEta(); UpdateLanded();
            Port tkp = Ports.Find(t.Pod); lcTip.SetToolTip(tkPod, PortReferenceTip(tkp));
            return true;
        }
        // 按目的国重新填卸货港下拉列表（只有海运/多式联运才列港口）。
        private void FillPodList() {
            if (tkPod == null) return;
            bool wasBusy = tkBusy; tkBusy = true;
            try {
                // The stored code is read before the items are cleared, and the text is rebuilt
                // from it afterwards.
                string code = PodOf(tkPod.Text);
                tkPod.Items.Clear();
                string c = LandedRoute.DischargeCountry(lcCur).Trim().ToUpperInvariant();
                bool ocean = lcCur != null && (lcCur.Mode == TransportMode.Sea || lcCur.Mode == TransportMode.Multimodal);
                // Ports are listed only for sea or multimodal shipments whose destination is a
                // two-letter country code.
                if (ocean && c.Length == 2) foreach (var p in Ports.Search(c, "", 30000)) tkPod.Items.Add(Ports.Shown(p));
                var t = lcCur == null ? null : lcCur.Tracking;
                tkPod.Text = t != null && LandedRoute.Matches(t.DischargeLocation, code) ? LandedRoute.Display(t.DischargeLocation, code) : Ports.DisplayForStored(code);
                if (tkPodCountry != null) SelectCountry(tkPodCountry, c);
                // The pick button follows the same condition that `PickDischargePort` checks.
                if (tkPodPickB != null) tkPodPickB.Enabled = ocean && c.Length == 2;
            } finally { tkBusy = wasBusy; }
        }
        private void ClearForeignPodForDestinationChange() { FillPodList(); }
        // 卸货港文本框里显示的是“港名（UN/LOCODE）”，存储前要取回存储值。
        internal static string PodOf(string text) { return Ports.StoredValue(text); }
        /// <summary>
        /// Rebuilds the drop-down list for the typed text inside `BeginUpdate`/`EndUpdate`. It then
        /// puts back the text and caret, because clearing the items can disturb them. For non-ocean
        /// modes, the list is simply emptied.
        /// </summary>
        private void SearchPodSuggestions() {
            if (tkBusy || tkPod == null || lcCur == null) return;
            bool ocean = lcCur.Mode == TransportMode.Sea || lcCur.Mode == TransportMode.Multimodal;
            string text = tkPod.Text; int start = tkPod.SelectionStart; bool wasBusy = tkBusy; tkBusy = true;
            try {
                tkPod.BeginUpdate(); tkPod.Items.Clear();
                if (ocean)
                    foreach (var p in Ports.Search(LandedRoute.DischargeCountry(lcCur), text, 30000))
                        tkPod.Items.Add(Ports.Shown(p));
                tkPod.EndUpdate(); tkPod.Text = text; tkPod.SelectionStart = Math.Min(start, text.Length); tkPod.SelectionLength = 0;
                // The list drops open only when the box has focus, is visible and has matches.
                if (tkPod.Focused && tkPod.Visible && tkPod.Items.Count > 0) tkPod.DroppedDown = true;
                Cursor.Current = Cursors.IBeam;
            } finally { tkBusy = wasBusy; }
        }
        private void PickDischargePort() {
            // 港口选择只对海运/多式联运、且目的国已知时开放。
            if (lcCur == null || (lcCur.Mode != TransportMode.Sea && lcCur.Mode != TransportMode.Multimodal))
                return;
            string code = LandedRoute.DischargeCountry(lcCur).Trim().ToUpperInvariant();
            if (code.Length != 2) return;
            // If the text already resolves to a known port, the picker opens with no query;
            // otherwise the typed text becomes the search.
            string q = Ports.Find(PodOf(tkPod.Text)) != null ? "" : tkPod.Text;
            using (PortPickerForm picker = new PortPickerForm(code, q)) {
                if (picker.ShowDialog(this) != DialogResult.OK || picker.SelectedPort == null) return;
                tkPod.Text = Ports.Shown(picker.SelectedPort);
                // The chosen port is written to the tracking record at once.
                TrackFromScreen();
            }
        }
        private static string PortReferenceTip(Port p) {
            // With no port, the tip shows a hint to pick one.
            if (p == null) return L.T("tkPortPickHint");
            string edition = p.Source + (p.Edition != "" ? " — " + p.Edition : "");
            // A port flagged for review shows its reason. Otherwise a status starting with
            // "historical", in any case, is labelled historical, and anything else is labelled
            // listed.
            string state = p.NeedsReview ? p.ReviewReason : L.T(p.Status.StartsWith("historical",
                StringComparison.OrdinalIgnoreCase) ? "tkPortHistorical" : "tkPortListed");
            return edition + (edition != "" ? "\r\n" : "") + state
                + (p.Verify && p.Locode != "" ? "\r\n" + L.T("tkLocodeVerify") : "");
        }
        // 天数/费率框：解析失败 → 回填原值 + 提示框
        private int ReadDays(TextBox b, int cur) {
            // Blank means unset (-1). `NumberStyles.None` accepts only plain digits, so signs,
            // spaces and separators fail. Values above 3650 also fail, which puts the old text
            // back and warns. Example: "12" gives 12, while "-3" keeps the current value.
            string s = b.Text.Trim();
            if (s == "") return -1;
            if (s == DaysText(cur)) return cur;   // 格式化回显的读回，不当输入重判
            int v;
            if (int.TryParse(s, NumberStyles.None, LIC, out v) && v <= 3650) return v;
            b.Text = DaysText(cur);
            Warn(L.F("tkErrDays", s)); return cur;
        }
        private decimal ReadRateBox(TextBox b, decimal cur) {
            string s = b.Text.Trim();
            // A blank rate means 0. `ParseDec` failures show their message, and negatives are
            // rejected below; in both cases the old text is put back.
            if (s == "") return 0;
            if (s == RateBox(cur)) return cur;    // 格式化回显读回
            try {
                decimal v = ParseDec(s);
                // For a non-negative rate, `TrackCalc.Kept(v, cur)` decides the value returned.
                if (v >= 0) return TrackCalc.Kept(v, cur);
                Warn(L.F("tkErrRate", s));        // 负数：ParseDec 放行了，范围卡在这里
            } catch (Exception e) { Warn(e.Message); }
            b.Text = RateBox(cur);
            return cur;
        }
        // 集装箱列表 —— 校验状态显示在 Cells["chk"] 的底色和提示里
        private void ShowBoxes() {
            // Rows are rebuilt from scratch. Each row's `Tag` holds its `TrackedBox`, which
            // `BoxEdited` uses to find what to update.
            bool wasBusy = tkBusy; tkBusy = true;
            try {
                tkBoxes.Rows.Clear();
                // The early return still restores `tkBusy` through `finally`, leaving the grid
                // empty.
                var t = Tk; if (t == null) return;
                foreach (var b in t.Boxes) {
                    int r = tkBoxes.Rows.Add(Iso6346.Pretty(b.Number),
                        b.CheckAccepted ? L.T("tkBoxKeptBad") : L.T("tkBoxOk"),
                        b.SizeType, b.Seal, b.Notes);
                    tkBoxes.Rows[r].Tag = b;
                    tkBoxes.Rows[r].Cells["chk"].Style.BackColor = b.CheckAccepted ? CConfirm : CYours;
                    tkBoxes.Rows[r].Cells["chk"].ToolTipText = b.CheckAccepted
                        ? L.T("tkBoxKeptBad") : "ISO 6346";
                }
            } finally { tkBusy = wasBusy; }
        }
        /// <summary>
        /// Only size, seal and notes are written back; edits in the number or check columns change
        /// nothing and do not stamp `Changed`.
        /// </summary>
        private void BoxEdited(int rowIndex, int col) {
            var b = tkBoxes.Rows[rowIndex].Tag as TrackedBox; var t = Tk;
            if (b == null || t == null) return;
            // A null cell value becomes an empty string.
            string val = Convert.ToString(tkBoxes.Rows[rowIndex].Cells[col].Value ?? "").Trim();
            // 按列名而非序号分派：列顺序改了不能改到错误的字段上。
            switch (tkBoxes.Columns[col].Name) {
                case "size": b.SizeType = val.ToUpperInvariant(); break;
                case "seal": b.Seal = val; break;
                case "notes": b.Notes = val; break;
                default: return;
            }
            TrackChanged(t);
        }
        // 别的未完结出货批里已经记着的箱号 → 出货批 Id。
        private Dictionary<string, string> OtherBoxes() {
            // Maps box numbers in other open shipments to those shipments' ids. The current
            // shipment and closed shipments are skipped, and when a number appears twice the first
            // shipment found keeps it.
            var map = new Dictionary<string, string>();
            try {
                foreach (Shipment s in lcStore.LoadAllTracking()) {
                    if (lcCur != null && s.Id == lcCur.Id) continue;
                    if (s.Tracking == null || !TrackCalc.IsOpen(s.Tracking)) continue;   // 已完结的不算
                    foreach (var b in s.Tracking.Boxes) if (!map.ContainsKey(b.Number)) map[b.Number] = s.Id;
                }
            } catch (Exception) { }   // 扫描失败就不提示
            return map;
        }
        // 单个箱号录入：格式不对或重复则记一条提示并返回 false；校验位不符时询问是否保留；
        // 别的出货批里已有同号则加入并提示。
        private bool AddBox(string raw, List<string> notes, Dictionary<string, string> others) {
            // Checks run in order: shape, duplicate in this shipment, check digit with
            // confirmation, then a note about other shipments.
            string canon; int printedCheck;
            var st = Iso6346.Validate(raw, out canon, out printedCheck);
            if (st == Iso6346.BadShape) { notes.Add(L.F("tkBoxBadShape", (raw ?? "").Trim())); return false; }
            var t = Tk;
            // The duplicate test compares the form `Validate` returns, so input written
            // differently that yields the same form is still caught.
            if (t.Boxes.Any(b => b.Number == canon)) { notes.Add(L.F("tkBoxTwice", Iso6346.Pretty(canon))); return false; }
            bool kept = false;
            if (st == Iso6346.BadCheck) {
                // Answering anything but Yes drops the box without a note. A Yes stores it with
                // `CheckAccepted` set, which `ShowBoxes` shows in the confirm colour.
                if (Quiet.Box(this, L.F("tkBoxBadCheck", Iso6346.Pretty(canon), printedCheck),
                    "Northwind Tools", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return false;
                kept = true;
            }
            string where;
            // A number found in another open shipment is still added; the note only says where it
            // already is.
            if (others.TryGetValue(canon, out where)) notes.Add(L.F("tkBoxDup", Iso6346.Pretty(canon), where));
            t.Boxes.Add(new TrackedBox { Number = canon, CheckAccepted = kept });
            return true;
        }
        // 录入结束后的刷新与提示：有提示就弹出（最多 20 条），否则批量时在状态栏报数量。
        private void BoxesAdded(int added, List<string> notes, bool summary) {
            // Refreshes run only when something was added, and `Reguess` comes first because new
            // boxes can change the guessed carrier.
            var t = Tk;
            if (added > 0) { TrackChanged(t); Reguess(); ShowBoxes(); ShowGuess(); UpdateLanded(); }
            // Only the first 20 notes are shown. In summary mode the added count comes first:
            // notes bring up a warning, otherwise the count goes to the status bar.
            string suffix = (summary ? L.F("tkPasteDone", added) + "\r\n" : "") + string.Join("\r\n", notes.Take(20).ToArray());
            if (notes.Count > 0) Warn(suffix.Trim());
            else if (summary) SetTkStatus(suffix.Trim());
        }
        // 询问一个箱号并录入
        private void AddBoxAsked() {
            if (lcCur == null) return;
            // Pending field edits are written back before the box list changes.
            TrackFromScreen();
            string raw = Prompt(L.T("tkAskBox"), "");
            // A cancelled or blank prompt ends without changing anything.
            if (raw == null || raw.Trim() == "") return;
            var notes = new List<string>(); int a = AddBox(raw, notes, OtherBoxes()) ? 1 : 0;
            BoxesAdded(a, notes, false);
        }
    }
}
