/*
 * Covers tracking in the main form: the text on the per-shipment tracking tab, the Transit tab
 * that lists tracked shipments from the store, and an opt-in routine that saves five demo
 * shipments. BuildTransit creates the Transit controls and wires their events. RefreshTransit
 * reloads every tracked shipment from lcStore into the trAll cache, and ShowTransit filters, sorts
 * and rebuilds the list from that cache, then updates the buttons, status line and empty-state
 * message. The sort column and direction, the trShowing rebuild flag and the set of user-dragged
 * columns are shared between the event handlers and ShowTransit. Both list paths return at once
 * unless the shipments plan feature and the shipments.read permission are both present.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ValroLor
{
    public partial class MainForm
    {
        // Demonstration only: opt-in screenshot data, never run on a normal start.
        // Fixed relative dates, published demo numbers, no personal data.
        private void ShotTrackingDemo(Shipment sh)
        {
            // Every demo date is an offset from today, so the screenshots keep the same shape
            // whenever they are taken.
            DateTime t0 = DateTime.Today;
            // Turns a day offset into a date string, for example d(-40) is the day forty days
            // before today as yyyy-MM-dd, formatted with LIC. Callers append " HH:mm" where a time
            // is wanted.
            Func<int, string> d = k => t0.AddDays(k).ToString("yyyy-MM-dd", LIC);
            // Appends the check digit that Iso6346.CheckDigit computes for a ten-character prefix,
            // which yields a full container number that passes the check.
            Func<string, string> full = p => p + Iso6346.CheckDigit(p).ToString(LIC);   // algorithmic, fabricated, not a real container
            // Takes the milestone that TrackCalc.Typed returns for the given stage code,
            // overwrites its planned time, actual time and place, and marks it as edited. An empty
            // string leaves that part blank, so ARRIVED with only a planned value reads as still
            // expected.
            Action<ShipTracking, string, string, string, string> mil = (tt, code, pl, ac, pc) =>
            {
                Milestone m = TrackCalc.Typed(tt, code, true);
                m.Planned = pl; m.Actual = ac; m.Place = pc;
                m.Edited = true;
            };
            // movement A, going to DZALG: out there right now
            ShipTracking ka = sh.Tracking;
            ka.Carrier = "ONEY"; ka.CarrierBasis = "bl-prefix";   // invented pairing, only here
            ka.MasterBl = "ONEYA1B2C3123456"; ka.Booking = "TESTBKG0001";
            ka.Forwarder = "Demo forwarder"; ka.Pol = "CNSHA"; ka.Pod = "DZALG";
            ka.Vessel = "TEST FEEDER"; ka.Voyage = "012E"; ka.VesselImo = "9000002";
            ka.Boxes.Add(new TrackedBox { Number = "CSQU3054383", SizeType = "40HC", Seal = "TEST-0001" });
            ka.Boxes.Add(new TrackedBox { Number = "ONEU5320404", SizeType = "40HC", Seal = "TEST-0002" });
            mil(ka, "BOOKED", "", d(-40), "");
            mil(ka, "LOADED", "", d(-33) + " 22:10", "CNSHA");
            mil(ka, "DEPARTED", "", d(-32) + " 06:00", "CNSHA");
            mil(ka, "TRANSHIP", "", d(-13) + " 18:00", "ESALG");
            mil(ka, "ARRIVED", d(-9) + " 06:00", d(-9) + " 14:20", "DZALG");
            mil(ka, "DISCHARGED", "", d(-8) + " 09:45", "DZALG");
            // The three ETA entries step the estimate from d(-12) to d(-9) 06:00 and then to the
            // actual d(-9) 14:20, which gives the ETA history a visible slip.
            ka.EtaLog.Add(new EtaChange { Seen = d(-35) + " 10:00", Eta = d(-12), Source = "manual" });
            ka.EtaLog.Add(new EtaChange { Seen = d(-14) + " 09:30", Eta = d(-9) + " 06:00", Source = "manual" });
            ka.EtaLog.Add(new EtaChange { Seen = d(-9) + " 15:00", Eta = d(-9) + " 14:20", Source = "manual" });
            // Free days and daily rates are set only on movement A, so it is the single demo with
            // running demurrage, detention and storage figures.
            ka.DemurrageDays = 7; ka.DetentionDays = 14; ka.StorageDays = 10;
            ka.DemurrageRate = 50; ka.DetentionRate = 40;
            ka.RateCurrency = "USD";
            ka.FreeTimeSource = "arrival notice (demo)";
            ka.Changed = d(-8) + " 11:00";

            // Builds a fresh shipment with a fixed supplier, terms, currencies and one 100-unit
            // line, so movements B to E differ only in name, status and tracking data.
            Func<string, string, Shipment> demo = (name, status) =>
            {
                Shipment s = new Shipment { Name = name, Status = status, Supplier = "Demo supplier",
                    Incoterm = "FOB", NamedPlace = "Valencia", OriginCountry = "ES", DestCountry = "DZ",
                    DestPlace = "Alger",
                    InvoiceCurrency = "EUR", ReportCurrency = "DZD", CustomsCurrency = "DZD" };
                s.Lines.Add(new ShipLine { Id = "P1", Brand = "Cummins", Number = "3978818",
                    Name = "BEARING,MAIN", Qty = 100, UnitPrice = 12.5m });
                return s;
            };

            // movement B, going to DZBJA: carrier estimate pushed later
            Shipment b = demo("Demo order 2", "final");
            ShipTracking kb = b.Tracking;
            kb.Carrier = "MSCU"; kb.CarrierBasis = "typed";
            kb.MasterBl = "MEDUA1234567"; kb.Pol = "ESVLC"; kb.Pod = "DZBJA";
            kb.Vessel = "TEST CARRIER"; kb.Voyage = "205W";
            kb.Boxes.Add(new TrackedBox { Number = "MSCU1000070", SizeType = "20GP" });
            mil(kb, "BOOKED", "", d(-12), "");
            mil(kb, "LOADED", "", d(-6), "ESVLC");
            mil(kb, "DEPARTED", "", d(-6) + " 23:00", "ESVLC");
            // Only a planned date nine days ahead, matching the last ETA log entry d(9), so this
            // movement shows as still on its way.
            mil(kb, "ARRIVED", d(9), "", "DZBJA");
            kb.EtaLog.Add(new EtaChange { Seen = d(-10) + " 09:00", Eta = d(7), Source = "manual" });
            kb.EtaLog.Add(new EtaChange { Seen = d(-2) + " 16:00", Eta = d(9), Source = "manual" });
            kb.Changed = d(-2) + " 16:00";

            // seafreight with an internal house reference only (draft)
            Shipment c = demo("Demo spare parts", "draft");
            ShipTracking kc = c.Tracking;
            kc.HouseBl = "HBL-TEST-77";
            kc.Forwarder = "Demo forwarder"; kc.Pod = "DZALG";
            kc.Boxes.Add(new TrackedBox { Number = full("ZZZU123456") });           // correct check digit
            // The last digit is 1, and CheckAccepted is true only when the computed check digit is
            // not 1. The box keeps a well-formed number but carries the flag that records whether
            // it was accepted despite a failing check.
            kc.Boxes.Add(new TrackedBox { Number = "ZZZU1234561", CheckAccepted = Iso6346.CheckDigit("ZZZU123456") != 1 });  // valid format, changed last digit
            mil(kc, "BOOKED", "", d(-3), "");
            kc.Changed = d(-3) + " 10:00";

            // air movement, freight issued on the carrier's own air waybill
            Shipment dAir = demo("Demo air parcel", "draft");
            // Air mode with only an air waybill and no boxes, so the list shows a movement that
            // has no container numbers.
            dAir.Mode = TransportMode.Air;
            ShipTracking kAir = dAir.Tracking;
            kAir.Awb = "157-12345675";
            mil(kAir, "DEPARTED", "", d(-1), "ESMAD");
            mil(kAir, "ARRIVED", d(1), "", "DZALG");
            kAir.Changed = d(-1) + " 18:00";

            // delivered and closed
            Shipment e = demo("Demo order (delivered)", "received");
            ShipTracking ke = e.Tracking;
            ke.Carrier = "CMDU"; ke.CarrierBasis = "typed";
            ke.MasterBl = "ABC1234567"; ke.Pod = "DZALG";
            ke.Boxes.Add(new TrackedBox { Number = full("ZZZU765432") });
            mil(ke, "ARRIVED", "", d(-30), "DZALG");
            mil(ke, "DISCHARGED", "", d(-29), "DZALG");
            mil(ke, "DELIVERED", "", d(-22), "Alger");
            // Closed makes this the finished case, so it stays hidden on the Transit tab until the
            // show-done box is ticked.
            ke.Closed = true;
            ke.Changed = d(-21) + " 09:00";

            // The shipment passed in and the four new ones are all saved with the same note, so
            // the Transit tab lists five movements.
            foreach (Shipment demoShip in new[] { sh, b, c, dAir, e })
                lcStore.Save(demoShip, "demo (screenshots)");
        }

        private void ApplyTrackLanguage()
        {
            // The tracking tab may not be built yet, and every control assignment below needs it.
            if (lcTabTrack == null) return;
            lcTabTrack.Text = L.T("tkSub");
            tkLLine.Text = L.T("tkCarrier");

            tkConfirmB.Text = L.T("tkConfirm");
            tkClosedC.Text = L.T("tkCloseTracking");
            tkLMaster.Text = L.T("tkMasterBl");
            tkLHouse.Text = L.T("tkHouseBl");
            tkLBooking.Text = L.T("tkBooking");
            tkLAwb.Text = L.T("tkAwb");
            tkLFwd.Text = L.T("tkForwarder");
            tkLPol.Text = L.T("tkPol");
            tkLPod.Text = L.T("tkPod");
            tkLVessel.Text = L.T("tkVesselImo");
            tkFileButton.Text = L.T("tkFileTitle");
            tkTrackB.Text = L.T("tkTrack");
            tkVesselB.Text = L.T("tkFindVessel");
            tkPortB.Text = L.T("tkPortPage");
            tkLinkButton.Text = CarrierFileLink.Menu;
            tkPodPickB.Text = L.T("tkChoosePort");
            lcTip.SetToolTip(tkPodPickB, L.T("tkPortPickHint"));
            tkAddBoxB.Text = L.T("tkAddBox");
            tkPasteB.Text = L.T("tkPasteBoxes");
            tkDelBoxB.Text = L.T("lcDelete");
            tkWhoB.Text = L.T("tkWhoOwns");
            tkLFree.Font = new Font(UiFont(), 9.0f, FontStyle.Bold);  // 免费时间 看得最清
            tkLFree.Text = L.T("tkColFree");
            lcTip.SetToolTip(tkLFree, L.T("tkFreeTime"));
            tkLDays.Text = L.T("tkFreeDaysCol");
            tkLRate.Text = L.T("tkRateCol");
            tkLDem.Text = L.T("tkClock_DEM");
            tkLDet.Text = L.T("tkClock_DET");
            tkLSto.Text = L.T("tkClock_STO");
            tkCombinedC.Text = L.T("tkCombinedShort");
            tkFirstDayC.Text = L.T("tkFirstDayShort");
            tkLSource.Text = L.T("tkFreeSource");
            // Reuses label text as tooltip text by trimming trailing spaces and ASCII or
            // full-width colons, so a label such as "Vessel:" becomes the tooltip "Vessel".
            Func<string, string> tip = key => L.T(key).TrimEnd(' ', ':', '：');
            lcTip.SetToolTip(tkCombinedC, L.T("tkCombined"));
            lcTip.SetToolTip(tkFirstDayC, L.T("tkFirstDay"));
            lcTip.SetToolTip(tkVesselBox, tip("tkVessel"));
            lcTip.SetToolTip(tkVoyage, L.T("tkVoyageTip"));
            lcTip.SetToolTip(tkImoBox, L.T("tkImoTip"));
            foreach (Control l in new Control[] { tkLDem, tkDemDays })
                lcTip.SetToolTip(l, tip("tkDemurrage"));
            foreach (Control l in new Control[] { tkLDet, tkDetDays })
                lcTip.SetToolTip(l, tip("tkDetention"));
            foreach (Control l in new Control[] { tkLSto, tkStoDays })
                lcTip.SetToolTip(l, tip("tkStorage"));
            lcTip.SetToolTip(tkLRate, tip("tkRatePerDay"));
            FillPodList();   // refill under the new language

            tkLPlan.Text = L.T("tkPlannedC");
            tkLAct.Text = L.T("tkActualC");
            // a time is 16 characters; too short and it is cut in half, too long and the
            // two pickers swallow the whole "stage / planned / actual / place" row. One
            // fits per language, so the three rows line up on ONE grid below.
            int pw = TextRenderer.MeasureText("2026-10-10 06:00", tkPlanD.Font).Width + 48;
            // Width is assigned only when it changes, so switching languages again does not resize
            // the pickers for nothing.
            foreach (DateTimePicker dp in new[] { tkPlanD, tkActD })
                if (dp.Width != pw) dp.Width = pw;

            string[] bk = { "tkColBoxNo", "tkColCheck", "tkSizeType", "tkSeal", "tkColNote" };
            // Headers are set by position, so the five keys must follow the column order of
            // tkBoxes and tkSteps. The check column is then addressed by its name "chk".
            for (int i = 0; i < bk.Length; i++) tkBoxes.Columns[i].HeaderText = L.T(bk[i]);
            tkBoxes.Columns["chk"].ToolTipText = L.T("tkColCheckTip");
            SizeBoxColumns();   // lengths differ per language, the fixed column treatment is redone

            string[] st = { "tkColStep", "tkPlanned", "tkActual", "tkPlace", "tkColNote" };
            for (int i = 0; i < st.Length; i++) tkSteps.Columns[i].HeaderText = L.T(st[i]);
            SizeStepColumns();
            foreach (Control l in new Control[] { tkDemRate, tkDetRate, tkStoRate, tkRateCur })
                lcTip.SetToolTip(l, tip("tkRatePerDay"));
            lcTip.SetToolTip(tkTrackB, L.T("tkInternal"));
            FitTrackBody();        // wording sizes the rows, fit them again
            // The Transit tab's own text is handled separately and refreshed on every language
            // change together with the tracking tab.
            ApplyTransitLanguage();
        }

        // ─── 在途 / Transit tab — our own container movements, sibling of Awaiting/Landed
        private void BuildTransit()
        {
            // Each Transit control is kept in a tr-prefixed field, because ShowTransit,
            // TransitButtons and the layout helpers reach them later.
            pgTransit = new TabPage();
            FlowLayoutPanel bar = LcBar();
            trRefresh = LcBtn(bar);
            trOpen = LcBtn(bar);
            trTrack = LcBtn(bar);
            trCopy = LcBtn(bar);
            trClose = LcBtn(bar);
            trTrack.Font = new Font(Font, FontStyle.Bold);
            trShowDone = new CheckBox { AutoSize = true, Margin = new Padding(14, 6, 2, 0) };
            bar.Controls.Add(trShowDone);

            // two rows of filters: carrier + search
            Func<FlowLayoutPanel> newRow = () =>
            {
                FlowLayoutPanel r = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                    WrapContents = false, Margin = new Padding(0), Padding = new Padding(0) };
                bar.Controls.Add(r);
                return r;
            };
            FlowLayoutPanel rowLine = newRow(), rowFind = newRow();
            trLLine = new Label { AutoSize = true, Margin = new Padding(12, 7, 2, 0) };
            rowLine.Controls.Add(trLLine);
            trLine = new ComboBox { Width = 140, DropDownStyle = ComboBoxStyle.DropDownList,
                Margin = new Padding(0, 3, 2, 0), MaxDropDownItems = 20 };
            rowLine.Controls.Add(trLine);
            trLSearch = new Label { AutoSize = true, Margin = new Padding(10, 7, 2, 0) };
            rowFind.Controls.Add(trLSearch);
            trSearch = new TextBox { Width = ReadableFairResults, Margin = new Padding(0, 3, 2, 0) };
            rowFind.Controls.Add(trSearch);

            // quick track row: one container or BL, typed and run straight from the Transit tab
            FlowLayoutPanel quickRow = LcBar();
            quickRow.WrapContents = true;
            quickRow.Padding = new Padding(2, 3, 2, 3);
            quickRow.BackColor = Color.FromArgb(232, 240, 250);
            trLQuick = new Label { AutoSize = true, Margin = new Padding(6, 7, 4, 0),
                Font = new Font(Font, FontStyle.Bold), ForeColor = Color.Navy,
                UseCompatibleTextRendering = false };
            quickRow.Controls.Add(trLQuick);
            trQuick = new TextBox { Width = 200, Margin = new Padding(0, 3, 4, 0) };
            quickRow.Controls.Add(trQuick);
            trQuickB = LcBtn(quickRow);
            trQuickHint = new Label { AutoSize = false, AutoEllipsis = true, Margin = new Padding(8, 7, 2, 0),
                ForeColor = Color.DimGray, UseCompatibleTextRendering = false, UseMnemonic = false };
            quickRow.Controls.Add(trQuickHint);
            quickRow.Layout += (s, e) => LayoutQuickRow();
            pgTransit.Layout += (s, e) => LayoutQuickRow();
            // Once a quick-track result is showing (trQuickResult), any edit to the typed number
            // passes QuickNote an empty message, so the old result does not stay next to new
            // input.
            trQuick.TextChanged += (s, e) => { if (trQuickResult) QuickNote(null, false); };

            Label rule = new Label { Dock = DockStyle.Top, Height = 2, BorderStyle = BorderStyle.Fixed3D };
            trList = new SmoothList { Dock = DockStyle.Fill, View = View.Details,
                FullRowSelect = true, GridLines = true, MultiSelect = false, HideSelection = false,
                ShowItemToolTips = true };
            // Nine columns with fixed starting widths. ShowTransit treats index 6 as the ETA
            // column when sorting.
            foreach (int w in new[] { 190, 80, 118, 132, ReadableFairResults, 168, 106, 95, 105 }) trList.Columns.Add("", w);
            // empty state shown inside the list
            trEmpty = new Label { AutoSize = false, Visible = false, ForeColor = Color.Gray,
                BackColor = SystemColors.Window, UseCompatibleTextRendering = false,
                UseMnemonic = false };
            trList.Controls.Add(trEmpty);
            trList.Resize += (s, e) => PlaceTransitEmpty();
            trStatus = new Label { Dock = DockStyle.Bottom, Height = 22, Padding = new Padding(4, 4, 0, 0),
                ForeColor = Color.DarkGreen, AutoEllipsis = true, UseMnemonic = false };
            // The filling list is added first: WinForms docks controls from the last added
            // backwards, so the list gets whatever space the later, edge-docked controls leave.
            pgTransit.Controls.Add(trList);
            pgTransit.Controls.Add(trStatus);
            pgTransit.Controls.Add(quickRow);
            pgTransit.Controls.Add(rule);
            pgTransit.Controls.Add(bar);

            trQuickB.Click += (s, e) => QuickTrackRun();
            trQuick.KeyDown += (s, e) =>
            {
                // SuppressKeyPress stops Enter from reaching the single-line text box as a key
                // press, so the only effect is the quick-track run.
                if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; e.Handled = true; QuickTrackRun(); }
            };

            trRefresh.Click += (s, e) => RefreshTransit();
            trOpen.Click += (s, e) =>
            {
                Shipment f = SelectedTransit();
                if (f != null) OpenFromTransit(f.Id); else Warn(L.T("pickItem"));
            };
            trList.DoubleClick += (s, e) => { Shipment f = SelectedTransit(); if (f != null) OpenFromTransit(f.Id); };
            // While ShowTransit rebuilds the list, trShowing is true and the selection events it
            // fires are ignored. ShowTransit updates the buttons once at the end.
            trList.SelectedIndexChanged += (s, e) => { if (!trShowing) TransitButtons(); };
            trTrack.Click += (s, e) =>
            {
                Shipment f = SelectedTransit();
                if (f != null) TrackShipment(f, trTrack, m => trStatus.Text = m);
                else Warn(L.T("pickItem"));
            };
            trCopy.Click += (s, e) => CopyListView(trList);
            trClose.Click += (s, e) => StopFollowing();
            trShowDone.CheckedChanged += (s, e) => ShowTransit();
            // Selection changes are ignored while tkBusy is set.
            trLine.SelectedIndexChanged += (s, e) => { if (!tkBusy) ShowTransit(); };
            trSearch.TextChanged += (s, e) => ShowTransit();
            trList.ColumnClick += (s, e) =>
            {
                // Clicking the current sort column flips the direction. Clicking another column
                // sorts by it ascending, so clicking column 3 twice gives ascending and then
                // descending.
                if (trSortCol == e.Column) trSortDesc = !trSortDesc;
                else { trSortCol = e.Column; trSortDesc = false; }
                ShowTransit();
            };
            trList.ColumnWidthChanged += (s, e) =>
            {
                // A width change is recorded as the user's only while no fit is in progress, a
                // mouse button is down and the pointer is over the list, so the fitting code's own
                // resizes are not recorded.
                if (!trFitting && Control.MouseButtons != MouseButtons.None && trList.IsHandleCreated &&
                    trList.RectangleToScreen(trList.ClientRectangle).Contains(Control.MousePosition))
                    trUserCols.Add(e.ColumnIndex);   // only a drag counts, autosize never sets this
            };
            trList.ClientSizeChanged += (s, e) => FitTransitColumns();
            mainTabs.SelectedIndexChanged += (s, e) =>
            {
                if (finderTourNavigating)
                    return; // guided tour drives the tab switching
                // Opening the tab always reloads from the store, so movements saved elsewhere
                // appear without pressing refresh.
                if (mainTabs.SelectedTab == pgTransit) RefreshTransit();
            };
        }

        private Shipment SelectedTransit()
        {
            // Each row's Tag holds its Shipment. This returns null when nothing is selected or the
            // tag is not a Shipment.
            return trList.SelectedItems.Count > 0 ? trList.SelectedItems[0].Tag as Shipment : null;
        }

        private void RefreshTransit()
        {
            // Transit comes with Shipments, no own permission bit.
            if (!PlanAccess.Has("shipments") || !EmployeeAccess.Has("shipments.read")) return;
            if (trList == null || lcStore == null) return;
            // RefreshTransit rereads the store. Filter, search and sort changes call ShowTransit
            // directly and reuse this cached list.
            trAll = lcStore.LoadAllTracking();
            ShowTransit();
        }

        private void ShowTransit()
        {
            if (!PlanAccess.Has("shipments") || !EmployeeAccess.Has("shipments.read")) return;
            if (trList == null || lcStore == null) return;
            if (trAll == null) trAll = lcStore.LoadAllTracking();
            DateTime today = DateTime.Today;
            // The selected shipment's Id is kept so the same row can be selected again after the
            // list is rebuilt. An empty Id means no row will match.
            string keep = SelectedTransit() != null ? SelectedTransit().Id : "";
            // Combo index 0 means all carriers. Other indexes look up the parallel trLineCodes
            // list, and the bounds check yields no filter if the two lists are out of step.
            string line = trLine.SelectedIndex > 0 && trLine.SelectedIndex < trLineCodes.Count
                ? trLineCodes[trLine.SelectedIndex] : "";   // carrier filter
            string q = trSearch.Text.Trim().ToUpperInvariant();
            // A second, normalized form of the query lets container numbers match even when they
            // are typed in a different form from the stored one.
            string qIso = Iso6346.Normalize(q);
            List<KeyValuePair<Shipment, ListViewItem>> shown = new List<KeyValuePair<Shipment, ListViewItem>>();
            foreach (Shipment s in trAll)
            {
                ShipTracking k = s.Tracking;
                // Filters run from cheapest to costliest: no tracking data, closed rows while
                // show-done is off, the wrong carrier, and only then the text search over the
                // built row.
                if (k == null || !TrackCalc.HasData(k)) continue;
                if (!trShowDone.Checked && !TrackCalc.IsOpen(k)) continue;
                // carrier line + ONE search over every identifier, by NARROWING
                if (line != "" && k.Carrier != line) continue;
                ListViewItem li = TransitItem(s, today);
                if (q != "")
                {
                    // The search text joins every visible cell, all box numbers, the house BL and
                    // the booking number. A query matches if it appears in that plain text or in
                    // the normalized form of both sides.
                    string hay = string.Join(" ", li.SubItems.Cast<ListViewItem.ListViewSubItem>()
                        .Select(x => x.Text).ToArray()).ToUpperInvariant()
                        + " " + string.Join(" ", k.Boxes.Select(b => b.Number).ToArray())
                        + " " + (k.HouseBl ?? "").ToUpperInvariant() + " " + (k.Booking ?? "").ToUpperInvariant();
                    if (!hay.Contains(q) && !(qIso != "" && Iso6346.Normalize(hay).Contains(qIso))) continue;
                }
                shown.Add(new KeyValuePair<Shipment, ListViewItem>(s, li));
            }
            shown.Sort((a, b) =>
            {
                // A missing ETA sorts LAST whatever the direction, else ascending used to bring
                // every blank to the top.
                if (trSortCol == 6)
                {
                    string ea = TrackCalc.Eta(a.Key.Tracking), eb = TrackCalc.Eta(b.Key.Tracking);
                    if (ea == "" || eb == "") return ea == eb ? string.CompareOrdinal(a.Key.Id, b.Key.Id)
                        : (ea == "" ? 1 : -1);
                    int ec = string.CompareOrdinal(ea, eb);
                    return trSortDesc ? -ec : ec;
                }
                // Every other column compares the cell text, ignoring case, under the current
                // culture.
                int c = string.Compare(a.Value.SubItems[trSortCol].Text, b.Value.SubItems[trSortCol].Text,
                    StringComparison.CurrentCultureIgnoreCase);
                return trSortDesc ? -c : c;
            });
            trList.BeginUpdate();
            // trShowing stays true until the finally block, even if adding rows fails, so the
            // selection handler is not blocked afterwards.
            trShowing = true;
            try
            {
                trList.Items.Clear();
                foreach (KeyValuePair<Shipment, ListViewItem> kv in shown)
                {
                    trList.Items.Add(kv.Value);
                    if (kv.Key.Id == keep) kv.Value.Selected = true;
                }
                if (trList.GridLines != (shown.Count > 0)) trList.GridLines = shown.Count > 0;
            }
            finally { trShowing = false; trList.EndUpdate(); }
            TransitButtons();   // buttons need the settled selection, not the pre-refresh one
            FitTransitColumns();
            // Closed rows are only in the list when show-done is ticked, so the done part of the
            // status text appears only then.
            int openCount = shown.Count(kv => TrackCalc.IsOpen(kv.Key.Tracking));
            int doneCount = shown.Count - openCount;
            trStatus.Text = shown.Count == 0 ? "" : L.F("tkCount", openCount)
                + (doneCount > 0 ? "   -   " + L.F("tkCountDone", doneCount) : "");
            // empty state: say HOW to get data onto the tab
            List<Shipment> source = trAll.Where(s => s.Tracking != null && TrackCalc.HasData(s.Tracking)).ToList();
            Func<string, string> tip = key => L.T(key).TrimEnd(' ', ':', '：');
            trEmpty.Text = shown.Count > 0 ? "" : source.Count == 0
                ? L.F("tkEmpty", L.T("tabLanded"), L.T("tkSub"), tip("tkQuickLabel"), L.T("btnSave"))
                : (line != "" || q != "")
                    ? L.T("tkEmptyFiltered")
                    : L.F("tkEmptyDone", source.Count(s => !TrackCalc.IsOpen(s.Tracking)), L.T("tkShowDone"));
            trEmpty.Visible = shown.Count == 0;
            PlaceTransitEmpty();
        }

        private void TransitButtons()
        {
            Shipment s = SelectedTransit();
            bool hasRow = s != null;
            // Opening a shipment needs the landed feature and landed.read, while tracking needs
            // only shipments.read.
            trOpen.Enabled = hasRow && PlanAccess.Has("landed") && EmployeeAccess.Has("landed.read");  // landed.read IS the order-tabs gate
            trTrack.Enabled = hasRow && PlanAccess.Has("shipments") && EmployeeAccess.Has("shipments.read");
            // Closing also needs write permissions and a loaded inventory store that is not
            // read-only. The same button turns into resume when the selected movement is already
            // closed.
            trClose.Enabled = hasRow && PlanAccess.Has("shipments") && EmployeeAccess.Has("shipments.write")
                && EmployeeAccess.Has("data.write") && ims != null && ims.Loaded && !ims.ReadOnly;
            trClose.Text = hasRow && s.Tracking != null && s.Tracking.Closed
                ? BusinessActionsText.T("resumeTracking") : L.T("tkCloseTracking");
        }

        private void PlaceTransitEmpty()
        {
            if (trEmpty == null || !trEmpty.Visible) return;
            // Puts the message just below the column header: a 12-pixel top gap, then the font
            // height rounded up, then 10 pixels. A font height of 15.3 gives 12 + 16 + 10 = 38.
            int y = 12 + (int)Math.Ceiling(trList.Font.GetHeight()) + 10;
            // The message spans the list width minus 32 pixels, but never less than 100. Its
            // height is the word-wrapped text height plus 6, so long messages wrap and are not cut
            // off.
            int w = Math.Max(100, trList.ClientSize.Width - 32);
            int h = TextRenderer.MeasureText(trEmpty.Text, trEmpty.Font, new Size(w, 0),
                TextFormatFlags.WordBreak).Height + 6;
            trEmpty.SetBounds(16, y, w, h);
        }
    }
}
