/*
 * Builds the container-tracking sub-tab's controls in one pass and connects their events to
 * handlers elsewhere in MainForm. BuildTrackTab places a four-column header table above a
 * two-column middle table inside a fixed-size body panel. The header holds actions, carrier line,
 * document numbers, ports, vessel and status. The middle table holds the containers grid and
 * free-time fields on the left, and the steps grid with its date pickers on the right. Most field
 * edits are written back through TrackFromScreen when a control loses focus or a box is ticked.
 * Grid edits go to BoxEdited and StepTextEdited, and some handlers check tkBusy first.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ValroLor
{
    // The "Containers & tracking" sub-tab of the landed-cost page: its controls and their events.
    // Showing, reading back and laying out are in MainForm.Tracking.cs and MainForm.TrackingBoxesAndSteps.cs.
    public partial class MainForm : Form
    {
        /// <summary>The tracking of the open shipment, or null when none is open.</summary>
        private ShipTracking Tk { get { return lcCur == null ? null : lcCur.Tracking; } }

        /// <summary>
        /// Creates every control of the tab. Labels are created with empty text, and the handlers
        /// at the end depend on all fields being assigned above them.
        /// </summary>
        private void BuildTrackTab()
        {
            // The body starts at 900x600. FitTrackBody, called on resize and when the tab becomes
            // visible, adjusts it, and AutoScroll on the page shows scroll bars when the body is
            // larger than the tab.
            lcTabTrack = new TabPage { AutoScroll = true, Padding = new Padding(0) };
            tkBody = new Panel { Location = Point.Empty, Size = new Size(900, 600) };
            Func<string, Label> label = t => new Label { AutoSize = true, Margin = new Padding(6, 7, 2, 0), Text = t };
            Func<int, TextBox> text = w => new TextBox { Width = w, Margin = new Padding(0, 3, 4, 0) };
            // Flow groups do not wrap, so each group keeps its controls on one line and shrinks or
            // grows to fit them.
            Func<FlowLayoutPanel> flow = () => new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, Margin = new Padding(0), Padding = new Padding(0) };

            // Top line: the actions, the arrival date and the stop-following box.
            tkTop = new Panel { Dock = DockStyle.Fill, Height = 32, Margin = new Padding(0) };
            // Auto-sizing the action strip makes its left dock take only the width its buttons
            // need.
            tkActs = new FlowLayoutPanel { Dock = DockStyle.Left, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, Padding = new Padding(2) };
            tkTrackB = LcBtn(tkActs);
            tkTrackB.Font = new Font(Font, FontStyle.Bold);
            InitializeCarrierFileButton(tkActs);
            // AutoSize is off, so the date label's width does not follow its text. FitEta, run
            // from tkTop's Resize handler, fits it into the space left between the actions and the
            // check box.
            tkEtaLabel = new Label { Dock = DockStyle.Left, AutoSize = false, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(6, 0, 0, 0),
                Font = new Font(Font, FontStyle.Bold), ForeColor = Color.Navy, UseMnemonic = false };
            tkClosedC = new CheckBox { Dock = DockStyle.Right, AutoSize = true, Padding = new Padding(0, 6, 4, 0) };
            // Docked controls are laid out in reverse of their order: the check box takes the
            // right edge, the actions the left, and the arrival date what lies between.
            tkTop.Controls.Add(tkEtaLabel);
            tkTop.Controls.Add(tkActs);
            tkTop.Controls.Add(tkClosedC);

            // Documents, carrier and ports.
            tkHead = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 4, Padding = new Padding(2) };
            // Columns 0 and 2 size to their labels, and columns 1 and 3 split the remaining width
            // 50/50.
            tkHead.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tkHead.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            tkHead.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tkHead.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            // row is captured by the three helpers below. Each helper fills the current row and
            // then advances it, so the order of calls sets the order of rows.
            int row = 0;
            // whole spans all four columns. wide puts a label in column 0 and spans its control
            // over columns 1–3. pair places two label/control pairs side by side.
            Action<Control> whole = c => { tkHead.Controls.Add(c, 0, row); tkHead.SetColumnSpan(c, 4); row++; };
            Action<Label, Control> wide = (l, c) => { tkHead.Controls.Add(l, 0, row); tkHead.Controls.Add(c, 1, row); tkHead.SetColumnSpan(c, 3); row++; };
            Action<Label, Control, Label, Control> pair = (l1, c1, l2, c2) => {
                tkHead.Controls.Add(l1, 0, row); tkHead.Controls.Add(c1, 1, row); tkHead.Controls.Add(l2, 2, row); tkHead.Controls.Add(c2, 3, row); row++; };
            // The top line becomes row 0 and spans the full header width.
            whole(tkTop);

            FlowLayoutPanel lineGroup = flow();
            // DropDownList allows only listed carriers, not typed text. Changing the selection
            // runs LineChosen.
            tkLine = new ComboBox { Width = 220, DropDownStyle = ComboBoxStyle.DropDownList, MaxDropDownItems = 20, Margin = new Padding(0, 3, 4, 0) };
            // UseMnemonic is false, so an '&' in the text is shown literally instead of
            // underlining the next letter.
            tkGuess = new Label { AutoSize = true, Margin = new Padding(4, 7, 4, 0), ForeColor = Color.FromArgb(170, 95, 0), UseMnemonic = false };
            lineGroup.Controls.Add(tkLine);
            lineGroup.Controls.Add(tkGuess);
            tkConfirmB = LcBtn(lineGroup);
            // label("") both creates tkLLine and passes it to wide in one expression. The other
            // header labels are assigned the same way.
            wide(tkLLine = label(""), lineGroup);

            tkMaster = text(170); tkHouse = text(170);
            tkMaster.Dock = tkHouse.Dock = DockStyle.Fill;
            pair(tkLMaster = label(""), tkMaster, tkLHouse = label(""), tkHouse);
            tkBooking = text(170); tkAwbBox = text(170);
            tkBooking.Dock = tkAwbBox.Dock = DockStyle.Fill;
            pair(tkLBooking = label(""), tkBooking, tkLAwb = label(""), tkAwbBox);
            // Only tkFwd is docked to fill, so the port-of-loading box stays 90 pixels wide.
            tkFwd = text(170); tkPolBox = text(90);
            tkFwd.Dock = DockStyle.Fill;
            pair(tkLFwd = label(""), tkFwd, tkLPol = label(""), tkPolBox);

            FlowLayoutPanel podGroup = flow();
            tkPodCountry = new ComboBox { Width = 125, DropDownWidth = 280, MaxDropDownItems = 20, DropDownStyle = ComboBoxStyle.DropDownList, Margin = new Padding(0, 3, 4, 0) };
            // The country list accepts only listed items. The port box beside it allows free
            // typing, and each typed change runs SearchPodSuggestions.
            tkPodCountry.Items.AddRange(CountryItems().ToArray());
            tkPod = new ComboBox { Width = 230, DropDownWidth = 360, MaxDropDownItems = 20, DropDownStyle = ComboBoxStyle.DropDown, Margin = new Padding(0, 3, 4, 0) };
            podGroup.Controls.Add(tkPodCountry);
            podGroup.Controls.Add(tkPod);
            tkPodPickB = LcBtn(podGroup);
            tkPortB = LcBtn(podGroup);
            wide(tkLPod = label(""), podGroup);

            FlowLayoutPanel vesselGroup = flow();
            tkVesselBox = text(170); tkVoyage = text(70); tkImoBox = text(80);
            vesselGroup.Controls.AddRange(new Control[] { tkVesselBox, tkVoyage, tkImoBox });
            tkVesselB = LcBtn(vesselGroup);
            wide(tkLVessel = label(""), vesselGroup);

            tkStatus = new Label { AutoSize = true, Margin = new Padding(6, 4, 2, 4), ForeColor = Color.DarkGreen, UseMnemonic = false };
            whole(tkStatus);

            // Left: the containers and their free time.
            tkLeft = new Panel { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 3, 0) };
            tkBoxBar = LcBar();
            tkAddBoxB = LcBtn(tkBoxBar);
            tkPasteB = LcBtn(tkBoxBar);
            tkDelBoxB = LcBtn(tkBoxBar);
            tkWhoB = new LinkLabel { AutoSize = true, Margin = new Padding(8, 7, 2, 0) };
            tkBoxBar.Controls.Add(tkWhoB);
            tkBoxes = new SmoothGrid { Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false,
                BackgroundColor = Color.White, SelectionMode = DataGridViewSelectionMode.CellSelect };
            tkBoxes.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.True;
            tkBoxes.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            // Columns are created by name, and those names are used to look them up below. The
            // container number and check columns cannot be edited in the grid.
            foreach (string c in new[] { "num", "chk", "size", "seal", "notes" })
                tkBoxes.Columns.Add(new DataGridViewTextBoxColumn { Name = c, ReadOnly = c == "num" || c == "chk", SortMode = DataGridViewColumnSortMode.NotSortable });
            tkBoxes.Columns["notes"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;

            // The free-time panel has a fixed height of 150 and docks at the bottom of the left
            // side.
            tkFree = new Panel { Dock = DockStyle.Bottom, Height = 150, BorderStyle = BorderStyle.FixedSingle, Padding = new Padding(4) };
            tkFreeTable = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 3 };
            tkFreeTable.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tkFreeTable.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tkFreeTable.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tkLFree = new Label { AutoSize = true, Margin = new Padding(2, 2, 2, 4) };
            tkLDays = label(""); tkLRate = label("");
            tkFreeTable.Controls.Add(tkLFree, 0, 0);
            tkFreeTable.Controls.Add(tkLDays, 1, 0);
            tkFreeTable.Controls.Add(tkLRate, 2, 0);
            tkDemDays = text(50); tkDetDays = text(50); tkStoDays = text(50);
            tkDemRate = text(80); tkDetRate = text(80); tkStoRate = text(80);
            // fr counts table rows after the heading row 0. Each tuple fills one row with its
            // label, days box and rate box, so rows 1–3 hold the three clocks in the order listed.
            int fr = 1;
            foreach (var clock in new[] { Tuple.Create(tkLDem = label(""), tkDemDays, tkDemRate), Tuple.Create(tkLDet = label(""), tkDetDays, tkDetRate), Tuple.Create(tkLSto = label(""), tkStoDays, tkStoRate) })
            {
                tkFreeTable.Controls.Add(clock.Item1, 0, fr); tkFreeTable.Controls.Add(clock.Item2, 1, fr); tkFreeTable.Controls.Add(clock.Item3, 2, fr); fr++;
            }
            // The currency box goes in row 4, column 2, under the rate boxes. The source field
            // follows in row 5 and spans columns 1–2.
            tkRateCur = new ComboBox { Width = 70, DropDownStyle = ComboBoxStyle.DropDown, Margin = new Padding(0, 3, 4, 0) };
            // Codes come from Currencies.All. DropDown style still lets a code be typed that is
            // not in the list.
            tkRateCur.Items.AddRange(Currencies.All.Select(x => (object)x.Code).ToArray());
            tkFreeTable.Controls.Add(tkRateCur, 2, fr); fr++;
            tkLSource = label(""); tkSource = text(180);
            tkFreeTable.Controls.Add(tkLSource, 0, fr); tkFreeTable.Controls.Add(tkSource, 1, fr); tkFreeTable.SetColumnSpan(tkSource, 2);
            tkRules = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = true };
            tkCombinedC = new CheckBox { AutoSize = true, Margin = new Padding(4, 4, 8, 0) };
            tkFirstDayC = new CheckBox { AutoSize = true, Margin = new Padding(4, 4, 8, 0) };
            tkRules.Controls.Add(tkCombinedC);
            tkRules.Controls.Add(tkFirstDayC);
            // Both panels dock to the top, and the one added last is docked first. The table
            // therefore sits at the top with the rule check boxes below it.
            tkFree.Controls.Add(tkRules);
            tkFree.Controls.Add(tkFreeTable);
            // The fill grid is added before the bar and the free-time panel, so those claim their
            // edges first and the grid takes the rest.
            tkLeft.Controls.Add(tkBoxes);
            tkLeft.Controls.Add(tkBoxBar);
            tkLeft.Controls.Add(tkFree);

            // Right: the steps and the date pickers of the selected one.
            tkRight = new Panel { Dock = DockStyle.Fill, Margin = new Padding(3, 0, 0, 0) };
            // Full-row, single selection keeps exactly one step current. CurrentCellChanged then
            // loads that step's dates into the pickers.
            tkSteps = new SmoothGrid { Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false,
                BackgroundColor = Color.White, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false };
            foreach (string c in new[] { "step", "plan", "act", "place", "note" })
                tkSteps.Columns.Add(new DataGridViewTextBoxColumn { Name = c, ReadOnly = c == "step" || c == "plan" || c == "act", SortMode = DataGridViewColumnSortMode.NotSortable });
            tkSteps.Columns["step"].Width = 150; tkSteps.Columns["plan"].Width = 120; tkSteps.Columns["act"].Width = 150;
            tkSteps.Columns["note"].MinimumWidth = 60;
            tkSteps.Columns["note"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            tkPickBar = LcBar();
            tkPickBar.Dock = DockStyle.Bottom;
            tkLPlan = label("");
            // The check box on a picker marks whether a date is set. Unchecked means no date,
            // whatever the picker shows.
            tkPlanD = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd HH:mm", ShowCheckBox = true, Checked = false, Margin = new Padding(0, 3, 6, 0) };
            tkLAct = label("");
            tkActD = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd HH:mm", ShowCheckBox = true, Checked = false, Margin = new Padding(0, 3, 6, 0) };
            tkPickBar.Controls.AddRange(new Control[] { tkLPlan, tkPlanD, tkLAct, tkActD });
            tkRight.Controls.Add(tkSteps);
            tkRight.Controls.Add(tkPickBar);

            // The left column is fixed at 380 pixels and the right takes the rest. The second row
            // has height 0, so only row 0 shows.
            tkMid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, Margin = new Padding(0) };
            tkMid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 380));
            tkMid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            tkMid.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            tkMid.RowStyles.Add(new RowStyle(SizeType.Absolute, 0));
            tkMid.Controls.Add(tkLeft, 0, 0);
            tkMid.Controls.Add(tkRight, 1, 0);

            tkBody.Controls.Add(tkMid);
            // The header docks to the top and is added after the fill table, so it is laid out
            // first.
            tkBody.Controls.Add(tkHead);
            lcTabTrack.Controls.Add(tkBody);

            // ---- events ----
            tkLine.SelectedIndexChanged += (s, e) => LineChosen();
            // Acts only when a shipment is open and its carrier is still a proposal. Setting
            // CarrierBasis to "typed" records the choice, and the guess display and landed cost
            // are then refreshed.
            tkConfirmB.Click += (s, e) =>
            {
                // Confirming makes the proposed carrier the user's own choice.
                var t = Tk; if (t == null || !IsGuess(t)) return;
                t.CarrierBasis = "typed";
                TrackChanged(t); ShowGuess(); UpdateLanded();
            };
            // These controls write back when focus leaves them, not on every keystroke.
            foreach (Control c in new Control[] { tkMaster, tkHouse, tkBooking, tkAwbBox, tkFwd, tkPolBox, tkVesselBox, tkVoyage, tkImoBox,
                tkDemDays, tkDetDays, tkStoDays, tkDemRate, tkDetRate, tkStoRate, tkRateCur, tkSource, tkPod })
                c.Leave += (s, e) => TrackFromScreen();
            foreach (CheckBox c in new[] { tkCombinedC, tkFirstDayC, tkClosedC })
                c.CheckedChanged += (s, e) => TrackFromScreen();
            // When SelectionChangeCommitted fires, the combo box's Text may still hold the
            // previous value. BeginInvoke delays the read-back until the selection has been
            // applied.
            tkPod.SelectionChangeCommitted += (s, e) => BeginInvoke((MethodInvoker)delegate { TrackFromScreen(); });
            tkPod.TextUpdate += (s, e) => SearchPodSuggestions();
            tkPodCountry.SelectedIndexChanged += (s, e) =>
            {
                var t = Tk;
                // Skips changes made while the screen is being filled or during finder navigation,
                // and changes made with no shipment open.
                if (tkBusy || finderTourNavigating || t == null) return;
                string c = CountryOf(tkPodCountry) ?? "";
                // A null country is treated as "" on both sides. Picking the stored country again
                // marks nothing as changed and does not rebuild the port list.
                if (c == (t.DischargeCountry ?? "")) return;
                t.DischargeCountry = c;
                TrackChanged(t); FillPodList(); UpdateLanded();
            };
            tkPodPickB.Click += (s, e) => PickDischargePort();
            // Exceptions from this handler are shown through Warn instead of escaping it. The
            // vessel and owner handlers do the same.
            tkPortB.Click += (s, e) => { try { PortPage(); } catch (Exception ex) { Warn(ex.Message); } };
            tkVesselB.Click += (s, e) => { try { FindVessel(); } catch (Exception ex) { Warn(ex.Message); } };
            tkTrackB.Click += (s, e) =>
            {
                if (lcCur == null) return;
                // Reading the screen first stores values typed since the last Leave before
                // tracking starts.
                try { TrackFromScreen(); TrackShipment(lcCur, tkTrackB, SetTkStatus); } catch (Exception ex) { Warn(ex.Message); }
            };
            tkAddBoxB.Click += (s, e) => AddBoxAsked();
            tkPasteB.Click += (s, e) => PasteBoxes();
            tkDelBoxB.Click += (s, e) => DeleteBox();
            tkWhoB.LinkClicked += (s, e) => { try { WhoOwns(); } catch (Exception ex) { Warn(ex.Message); } };
            // Ctrl+V pastes whole rows of boxes only when no cell is being edited. Inside an
            // editor, the key keeps its normal text paste.
            tkBoxes.KeyDown += (s, e) => { if (e.Control && e.KeyCode == Keys.V && !tkBoxes.IsCurrentCellInEditMode) { e.Handled = true; PasteBoxes(); } };
            // The tkBusy check keeps values filled in by code from being treated as user edits. A
            // negative RowIndex is the header row and is skipped.
            tkBoxes.CellValueChanged += (s, e) => { if (!tkBusy && e.RowIndex >= 0) BoxEdited(e.RowIndex, e.ColumnIndex); };
            // Invalid cell values are dropped quietly instead of raising an exception dialog.
            tkBoxes.DataError += (s, e) => e.ThrowException = false;
            tkSteps.CellValueChanged += (s, e) => { if (!tkBusy && e.RowIndex >= 0) StepTextEdited(e.RowIndex, e.ColumnIndex); };
            tkSteps.CurrentCellChanged += (s, e) => LoadStepEditor();
            tkSteps.DataError += (s, e) => e.ThrowException = false;
            // Both pickers share one handler, so a change to either date goes through
            // StepDatesEdited.
            tkPlanD.ValueChanged += (s, e) => StepDatesEdited();
            tkActD.ValueChanged += (s, e) => StepDatesEdited();
            tkTop.Resize += (s, e) => FitEta();
            lcTabTrack.Resize += (s, e) => FitTrackBody();
            // The tab may have been resized while hidden, so the body is fitted again each time it
            // becomes visible.
            lcTabTrack.VisibleChanged += (s, e) => { if (lcTabTrack.Visible) FitTrackBody(); };
        }
    }
}
