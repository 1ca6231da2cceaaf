/*
 * Builds the machine lookup tab and keeps its layout fitted to the current text and width. A
 * choice flows down a cascade: the make combo fills the type combo, the type combo fills the
 * model-family combo, and a model family fills the engine list. The shared filling flag turns
 * these handlers off while a list is rebuilt. engHits and machPartHits hold the objects behind the
 * rows of engList and machParts in row order, so selection handlers index them by row. The layout
 * helpers measure text with TextRenderer and assign a size only when it differs; two of them use
 * busy flags, because their own changes raise the tab's Layout event again.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
namespace ValroLor {
public partial class MainForm : Form {
  private void BuildMachineTab() {
    tm = new TabPage();
    // Row 0 holds the three step captions (17 px) and row 1 holds the make, type and model combos
    // (26 px). FitMachineSteps later changes the 30/30/40 percent split.
    var u = new TableLayoutPanel { Dock = DockStyle.Top, Height = 44, ColumnCount = 3, RowCount = 2 };
    u.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30)); u.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30)); u.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40));
    u.RowStyles.Add(new RowStyle(SizeType.Absolute, 17)); u.RowStyles.Add(new RowStyle(SizeType.Absolute, 26));
    lblStep1 = new Label { Dock = DockStyle.Fill, ForeColor = Color.Navy }; lblStep2 = new Label { Dock = DockStyle.Fill, ForeColor = Color.Navy }; lblStep3 = new Label { Dock = DockStyle.Fill, ForeColor = Color.Navy };
    makeBox = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, MaxDropDownItems = 25 };
    typeBox = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, MaxDropDownItems = 25 };
    // Unlike the other two combos, the model combo is editable, so its Text can hold typed input
    // that FindModels reads.
    modelBox = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDown, MaxDropDownItems = 25 };
    u.Controls.Add(lblStep1, 0, 0); u.Controls.Add(lblStep2, 1, 0); u.Controls.Add(lblStep3, 2, 0);
    u.Controls.Add(makeBox, 0, 1); u.Controls.Add(typeBox, 1, 1); u.Controls.Add(modelBox, 2, 1);
    u.Resize += (s, e) => FitMachineSteps();
    // While filling is set, rebuilding a combo's items cannot start the next step of the cascade.
    makeBox.SelectedIndexChanged += (s, e) => { if (!filling) FillTypes(); };
    typeBox.SelectedIndexChanged += (s, e) => { if (!filling) FillModels(); };
    // SelectedIndex is -1 when the text was typed or the list was just cleared, and then there is
    // no item to show.
    modelBox.SelectedIndexChanged += (s, e) => { if (!filling && modelBox.SelectedIndex >= 0) ShowVariants(modelBox.SelectedItem.ToString(), true); };
    lblStep4 = new Label { Dock = DockStyle.Top, Height = 18, ForeColor = Color.Navy, Padding=new Padding(2,3,0,0) };
    engList = MakeList(4, new[] { 170, 170, 90, 110 });
    engList.Dock = DockStyle.Top; engList.Height = 92;
    // FillEngines adds exactly one row per engHits entry, in order, so the row index is also the
    // engHits index.
    engList.SelectedIndexChanged += (s, e) => { if (engList.SelectedIndices.Count > 0) EngineSelected(engHits[engList.SelectedIndices[0]]); };
    machInfo = new Label { Dock = DockStyle.Top, Height = 50, ForeColor = Color.DarkBlue, AutoSize = false, Padding = new Padding(2,3,2,2), BackColor=Color.FromArgb(240,245,255) };

    // ---- engine number (plate) lookup ----
    plateRow = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
      WrapContents = true, Padding = new Padding(0, 2, 0, 2), BackColor = Color.FromArgb(255, 250, 235) };
    lblPlate = new Label { AutoSize = true, Margin = new Padding(3, 6, 4, 0), ForeColor = Color.SaddleBrown };
    lblEsn = new Label { AutoSize = true, Text = "ESN", Margin = new Padding(4, 6, 1, 0) };
    esnBox = new TextBox { Width = 82, Margin = new Padding(1, 2, 2, 0) };
    lblCpl = new Label { AutoSize = true, Text = "CPL", Margin = new Padding(4, 6, 1, 0) };
    cplBox = new TextBox { Width = 52, Margin = new Padding(1, 2, 2, 0) };
    lblSo = new Label { AutoSize = true, Text = "SO", Margin = new Padding(4, 6, 1, 0) };
    soBox = new TextBox { Width = 66, Margin = new Padding(1, 2, 2, 0) };
    shopBtn = new Button { Height = 23, Margin = new Padding(6, 1, 0, 0), FlatStyle = FlatStyle.System };
    // Only the digits of the ESN are used. With fewer than six digits, focus goes back to the box
    // and nothing opens. Otherwise the search opens in the default browser, and any failure to
    // start it is shown in a message box.
    shopBtn.Click += (s, e) => { string d = Data.Plate.Digits(esnBox.Text); if (d.Length < 6) { esnBox.Focus(); return; }
      try { System.Diagnostics.Process.Start("https://shop.cummins.com/SC/search/term#q=" + d); } catch (Exception ex) { Quiet.Box(ex.Message, "Northwind Parts"); } };
    plateRow.Controls.AddRange(new Control[] { lblPlate, lblEsn, esnBox, lblCpl, cplBox, lblSo, soBox, shopBtn });
    // Each edit in any of the three boxes restarts typeTimer, so its interval always counts from
    // the most recent keystroke.
    foreach (var tb in new[] { esnBox, cplBox, soBox }) tb.TextChanged += (s, e) => { typeTimer.Stop(); typeTimer.Start(); };

    lblStep5 = new Label { Dock = DockStyle.Top, Height = 18, ForeColor = Color.Navy, Padding=new Padding(2,3,0,0) };
    catPanel = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 88,
      AutoScroll = true, Padding = new Padding(1), BackColor = Color.FromArgb(248,248,248) };
    // ---- part number search row and fit info row ----
    var prow = new Panel { Dock = DockStyle.Top, Height = 26 };
    hint3 = new Label { Dock = DockStyle.Left, Width = 230, TextAlign = ContentAlignment.MiddleLeft,
      UseCompatibleTextRendering = false, AutoEllipsis = true };  // GDI text so it can be measured in translation
    machPartBox = new TextBox { Dock = DockStyle.Fill, Font = new Font("Tahoma", 11) };
    // A control added later is docked first, so the left-docked hint takes the left edge and the
    // part box fills the rest.
    prow.Controls.Add(machPartBox); prow.Controls.Add(hint3);
    prow.Resize += (s, e) => FitHint3();
    var frow = new Panel { Dock = DockStyle.Top, Height = 20 };
    lblStep6 = new Label { Dock = DockStyle.Left, Width = 230, ForeColor = Color.Navy,
      Padding = new Padding(2,4,0,0) };
    fitInfo = new Label { Dock = DockStyle.Fill, ForeColor = Color.DimGray, Padding = new Padding(0,4,0,0) };
    frow.Controls.Add(fitInfo); frow.Controls.Add(lblStep6);

    // ---- lookup results: part numbers and engine numbers for the chosen application ----
    machParts = MakeList(6, new[] { 86, 92, 180, ReadableFairResults, 70, 110 });
    machParts.OwnerDraw = true;
    machParts.DrawColumnHeader += (s, e) => { e.DrawDefault = true; };
    // Whole rows are never drawn here, so DrawSubItem paints every cell.
    machParts.DrawItem += (s, e) => { e.DrawDefault = false; };  // rows are drawn in DrawSubItem
    machParts.DrawSubItem += DrawFitBadge;
    // machPartHits is indexed by row, in the same way engHits is for engList.
    machParts.SelectedIndexChanged += (s, e) => { if (machParts.SelectedIndices.Count > 0) Show(machPartHits[machParts.SelectedIndices[0]]); };

    // Stacked bottom-up: the docked list fills what remains above.
    legend = new Label { Dock = DockStyle.Bottom, Height = 44, ForeColor = Color.DimGray, Font = new Font("Tahoma", 7.5f), Padding = new Padding(2) };
    // Controls are added in reverse of their top-to-bottom order because later-added controls dock
    // first. u therefore ends up at the very top and machParts takes what is left.
    tm.Controls.Add(machParts); tm.Controls.Add(legend); tm.Controls.Add(frow); tm.Controls.Add(prow);
    tm.Controls.Add(catPanel); tm.Controls.Add(lblStep5); tm.Controls.Add(machInfo);
    tm.Controls.Add(plateRow);
    tm.Controls.Add(engList); tm.Controls.Add(lblStep4); tm.Controls.Add(u);
    // Refit the plate row and the legend whenever the tab lays itself out
    tm.Layout += (s, e) => { LayoutPlate(); FitMachineLegend(); };
  }
  // ---- engine number (ESN / CPL) lookup ----
  // Sizes the plate boxes and picks the full or the short label so the row fits.
  private void LayoutPlate() {
    // plateBusy stops re-entry, because resizing the boxes and changing the label text raise
    // Layout again, and Layout calls this method.
    if (plateRow == null || lblPlate == null || plateBusy) return;
    int w = plateRow.Parent != null ? plateRow.Parent.DisplayRectangle.Width : plateRow.ClientSize.Width;
    // plateWidth caches the last width handled, so a layout pass at an unchanged width does
    // nothing.
    if (w == plateWidth) return;
    plateBusy = true;
    plateRow.SuspendLayout();
    try {
      // Size each box to its widest expected entry, measured in the control's own font.
      Func<string, Font, int> m = (s, f) => TextRenderer.MeasureText(s, f,
        Size.Empty, TextFormatFlags.NoPadding | TextFormatFlags.SingleLine).Width;
      // Each sample string is the widest entry expected for that box. The +6 leaves room for the
      // text box border.
      int esnW = m("000000000", esnBox.Font) + 6;            // up to 9 digits
      int cplW = m("00000", cplBox.Font) + 6;                // 5 digits
      int soW = m("SO000000", soBox.Font) + 6;
      int goW = m(shopBtn.Text ?? "", shopBtn.Font) + 16;
      if (esnBox.Width != esnW) esnBox.Width = esnW;
      if (cplBox.Width != cplW) cplBox.Width = cplW;
      if (soBox.Width != soW) soBox.Width = soW;
      if (shopBtn.Width != goW) shopBtn.Width = goW;
      // Collects everything on the row except the label's own content: row padding, the label's
      // margin, and each other control's width plus its margin.
      int other = plateRow.Padding.Horizontal + lblPlate.Margin.Horizontal;
      foreach (Control c in plateRow.Controls) if (c != lblPlate) other += c.Width + c.Margin.Horizontal;
      string full = L.T("plateLabel"), shortL = L.T("plateLabelShort");
      // The full label is used only when it fits together with the rest of the row. Otherwise the
      // short one is used, and WrapContents lets the row wrap if even that is too wide.
      string t = PlateLabelWidth(full) + other <= w ? full : shortL;
      if (lblPlate.Text != t) lblPlate.Text = t;
      // Show the full wording in the tooltip whenever the short form is on screen
      if (lcTip != null) lcTip.SetToolTip(lblPlate, t == full ? "" : full);
      plateWidth = w;
    } finally { plateRow.ResumeLayout(); plateBusy = false; }
  }
  // Preferred width of the plate label if it showed the given text instead of its current one.
  private int PlateLabelWidth(string text) {
    // Swaps the current text width for the new text width in the label's preferred width, which
    // keeps padding and other overhead. Example: preferred 120, current text 100, new text 150
    // gives 170.
    var pref = lblPlate.GetPreferredSize(Size.Empty);
    return pref.Width - TextRenderer.MeasureText(lblPlate.Text ?? "", lblPlate.Font).Width
      + TextRenderer.MeasureText(text, lblPlate.Font).Width;
  }
  // Widen the hint label to the longer of its two texts, capped at 3/5 of the row
  // so the part number box keeps room.
  private void FitHint3() {
    if (hint3 == null || hint3.Parent == null) return;
    Size partSize = TextRenderer.MeasureText(L.T("orPart"), hint3.Font);
    Size engineSize = TextRenderer.MeasureText(L.F("searchAs", HintSample), hint3.Font);
    // The +10 is slack over the wider of the two measured hints.
    int want = Math.Max(partSize.Width, engineSize.Width) + 10;
    // The width is capped at 3/5 of the row, but the ReadableFairDetails floor still wins on a
    // narrow row. Example: for a 500 px row, a wanted width of 350 is cut to 300, then raised to
    // the floor if the floor is larger.
    want = Math.Max(ReadableFairDetails, Math.Min(want, hint3.Parent.ClientSize.Width * 3 / 5));
    if (hint3.Width != want) hint3.Width = want;
  }
  // Give step 3 a fixed-width column when its label outgrows 40% of the row but still fits in 60%.
  private void FitMachineSteps() {
    var row = lblStep3 == null ? null : lblStep3.Parent as TableLayoutPanel;
    // Returns until the grid exists with three columns and is at least 100 px wide, for example
    // before the first layout.
    if (row == null || row.ColumnStyles.Count < 3 || row.ClientSize.Width < 100) return;
    int rowWidth = row.ClientSize.Width;
    int step3Need = TextRenderer.MeasureText(lblStep3.Text ?? "", lblStep3.Font).Width
      + lblStep3.Padding.Horizontal + lblStep3.Margin.Horizontal + 2;
    // Example for a 600 px row: 40% is 240 and 60% is 360, so a need of 300 widens. Step 3 then
    // gets a fixed 300 px, and the two percent columns split the remaining 300 equally.
    bool widen = step3Need > rowWidth * 40 / 100 && step3Need <= rowWidth * 60 / 100;
    SetStepColumn(row.ColumnStyles[0], SizeType.Percent, widen ? 50 : 30);
    SetStepColumn(row.ColumnStyles[1], SizeType.Percent, widen ? 50 : 30);
    SetStepColumn(row.ColumnStyles[2], widen ? SizeType.Absolute : SizeType.Percent,
      widen ? step3Need : 40);
  }
  /// <summary>
  /// Each property is assigned only when it differs, so resizes that change nothing leave the style
  /// untouched.
  /// </summary>
  private static void SetStepColumn(ColumnStyle style, SizeType type, float value) {
    if (style.SizeType != type) style.SizeType = type;
    if (style.Width != value) style.Width = value;
  }
  // Size the legend to its text and let the tab scroll when it is too short to show a few part rows.
  private void FitMachineLegend() {
    var panel = legend == null ? null : legend.Parent as ScrollableControl;
    // machineLegendBusy blocks re-entry, because changing the legend height or the scroll settings
    // raises the tab's Layout again.
    if (panel == null || panel.ClientSize.Width < 100 || machineLegendBusy) return;
    machineLegendBusy = true;
    try {
    int width = panel.ClientSize.Width - panel.Padding.Horizontal - legend.Padding.Horizontal;
    // The legend is never shorter than four text lines plus 6 px.
    int noteMinimum = (int)Math.Ceiling(legend.Font.GetHeight()) * 4 + 6;
    // Measures the legend text wrapped at the usable width, then adds the label's vertical padding
    // and 2 px.
    int note = Math.Max(noteMinimum, TextRenderer.MeasureText(legend.Text ?? "", legend.Font,
      new Size(width, 0), TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak
        | TextFormatFlags.NoPrefix).Height + legend.Padding.Vertical + 2);
    if (legend.Height != note) legend.Height = note;
    // All dock-top controls above the list, including this small note
    int chromeHeight = panel.Padding.Vertical + note;
    // Adds up the visible top-docked controls. plateRow wraps and auto-sizes, so its preferred
    // height at the current width is used instead of a Height that may not have caught up yet.
    foreach (Control control in panel.Controls)
      if (control.Visible && control.Dock == DockStyle.Top)
        chromeHeight += control == plateRow
          ? plateRow.GetPreferredSize(new Size(panel.ClientSize.Width - panel.Padding.Horizontal, 0)).Height
          : control.Height;
    int rowHeight = (int)Math.Ceiling(machParts.Font.GetHeight()) + 6;
    const int PartRowsToShow = 4;
    // Example: chrome of 400 and a row height of 19 give 400 + 76 + 4 = 480. A tab 450 px high
    // then scrolls with a minimum height of 480, so four part rows stay reachable.
    int wholeWindow = chromeHeight + rowHeight * PartRowsToShow + 4;
    bool scroll = wholeWindow > panel.ClientSize.Height;
    var minimum = scroll ? new Size(0, wholeWindow) : Size.Empty;
    if (panel.AutoScroll != scroll) panel.AutoScroll = scroll;
    if (panel.AutoScrollMinSize != minimum) panel.AutoScrollMinSize = minimum;
    } finally { machineLegendBusy = false; }
  }
  // Column 0 shows a coloured fit badge; selected rows are painted by hand.
  private void DrawFitBadge(object sender, DrawListViewSubItemEventArgs e) {
    bool selected = e.Item.Selected;
    // Cells outside column 0 in unselected rows are drawn by the list itself. Selected rows are
    // painted by hand in the selection colour across every column.
    if (e.ColumnIndex != 0 && !selected) { e.DrawDefault = true; return; }
    using (var bg = new SolidBrush(selected ? BrandSelection.SelectionColor : SystemColors.Window))
      e.Graphics.FillRectangle(bg, e.Bounds);
    if (e.ColumnIndex != 0) {
      var textRect = e.Bounds;
      textRect.Inflate(-3, 0);
      var flags = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
        | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis;
      // Text alignment follows the column header's alignment.
      if (e.Header.TextAlign == HorizontalAlignment.Right) flags |= TextFormatFlags.Right;
      else if (e.Header.TextAlign == HorizontalAlignment.Center)
        flags |= TextFormatFlags.HorizontalCenter;
      TextRenderer.DrawText(e.Graphics, e.SubItem.Text, machParts.Font, textRect,
        Color.Black, flags);
      return;
    }
    // The fit level comes from the item's Tag, or 0 when the Tag is not an int. It indexes both
    // FitColor and the text key. Example: Tag 2 uses FitColor[2] and "fit2".
    int fit = e.Item.Tag is int ? (int)e.Item.Tag : 0;
    var pill = new Rectangle(e.Bounds.X + 2, e.Bounds.Y + 1,
      e.Bounds.Width - 5, e.Bounds.Height - 3);
    using (var brush = new SolidBrush(FitColor[fit]))
      e.Graphics.FillRectangle(brush, pill);
    TextRenderer.DrawText(e.Graphics, L.T("fit" + fit), machParts.Font, pill, Color.White,
      TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter
        | TextFormatFlags.EndEllipsis);
  }
  private void FillMakes() {
    filling = true;
    // Remembers the selected make by key, so the selection survives the rebuild.
    string keep = makeBox.SelectedIndex >= 0 && makeBox.SelectedIndex < makeKeys.Count ? makeKeys[makeBox.SelectedIndex] : null;
    // Makes are grouped ignoring case, and each group is shown with the spelling of its first
    // entry. They are ordered by entry count, most first, and then by name.
    var all = data.Machines.GroupBy(m => (m.Make ?? "").ToUpperInvariant())
      .Select(g => new { Make = g.First().Make, All = g.Count() })
      .OrderByDescending(g => g.All).ThenBy(g => g.Make).ToList();
    makeBox.Items.Clear(); makeKeys.Clear();
    foreach (var x in all) { makeKeys.Add(x.Make); makeBox.Items.Add($"{x.Make}  ({x.All})"); }
    // filling is cleared before the selection is restored, so restoring it runs FillTypes. If the
    // kept make is gone, nothing is selected.
    filling = false;
    int i = keep == null ? -1 : makeKeys.IndexOf(keep);
    if (i >= 0) makeBox.SelectedIndex = i;
  }
  private void FillTypes() {
    if (makeBox.SelectedIndex < 0) return;
    string make = makeKeys[makeBox.SelectedIndex];
    filling = true;
    string keep = typeBox.SelectedIndex >= 0 && typeBox.SelectedIndex < typeKeys.Count ? typeKeys[typeBox.SelectedIndex] : null;
    // For each type, N counts the distinct model families of the chosen make.
    var types = data.Machines.Where(m => (m.Make ?? "").ToUpperInvariant() == (make ?? "").ToUpperInvariant())
      .GroupBy(m => m.Type ?? "").Select(g => new { T = g.Key, N = g.Select(m => m.ModelFamily).Distinct().Count() })
      .OrderByDescending(g => g.N).ToList();
    // Key "*" at index 0 stands for all types, and FillModels reads it as no type filter.
    typeBox.Items.Clear(); typeKeys.Clear(); typeKeys.Add("*");
    typeBox.Items.Add($"{L.T("allCats")}  ({types.Sum(t => t.N)})");
    foreach (var t in types) { typeKeys.Add(t.T); typeBox.Items.Add($"{L.TypeName(t.T)}  ({t.N})"); }
    filling = false;
    int i = keep == null ? -1 : typeKeys.IndexOf(keep);
    // Restores the previous type if it still exists. Otherwise, with exactly one type, that type
    // (index 1, past the all entry) is picked; if not, the all entry is. Setting the index runs
    // FillModels.
    typeBox.SelectedIndex = i >= 0 ? i : (types.Count == 1 ? 1 : 0);
  }
  // Lists the model families of the chosen make and type; a single family is picked at once.
  private void FillModels() {
    if (makeBox.SelectedIndex < 0 || typeBox.SelectedIndex < 0) return;
    string make = makeKeys[makeBox.SelectedIndex], type = typeKeys[typeBox.SelectedIndex];
    var fams = data.Machines.Where(m => (m.Make ?? "").ToUpperInvariant() == (make ?? "").ToUpperInvariant() && (type == "*" || (m.Type ?? "") == type))
      .Select(m => m.ModelFamily).Distinct().OrderBy(f => f, new NaturalOrder()).ToList();
    filling = true;
    // filling keeps the model combo's handler quiet while its items and text are reset.
    modelBox.Items.Clear(); modelBox.Items.AddRange(fams.ToArray()); modelBox.Text = "";
    filling = false;
    // Clears the engine list and the engine selection before any family is chosen.
    engHits = new List<Machine>(); FillEngines(); EngineSelected(null);
    // A single family is selected at once, which runs ShowVariants. Otherwise the dropdown opens
    // only if the combo has focus.
    if (fams.Count == 1) modelBox.SelectedIndex = 0;
    else modelBox.DroppedDown = modelBox.Focused;
  }
  private void FindModels() {
    // Does nothing while FinderReadAllowed is false.
    if (!FinderReadAllowed) return;
    var q = Data.Clean(modelBox.Text);
    // A query of fewer than two characters after cleaning is ignored.
    if (q.Length < 2) return;
    // An entry matches when the cleaned query occurs in its family or in any model token, or when
    // the raw trimmed text occurs in the engine label, ignoring case. Entries with a non-empty
    // Family come first, then the order is by emissions text with that phrase removed, then by
    // family. At most 200 are kept.
    engHits = data.Machines
      .Where(m => Data.Clean(m.ModelFamily).Contains(q) || m.Models.Any(x => Data.Clean(x.Tok).Contains(q))
        || m.EngineLabel.IndexOf(modelBox.Text.Trim(), StringComparison.OrdinalIgnoreCase) >= 0)
      .OrderBy(m => m.Family == "" ? 1 : 0).ThenBy(m => m.Emissions.Replace("UL Emissions Compliant", ""))
      .ThenBy(m => m.ModelFamily, new NaturalOrder()).Take(200).ToList();
    FillEngines(true);
  }
  // Lists the engine variants of a model family, limited to the chosen make.
  private void ShowVariants(string family, bool autoPick) {
    string fam = family, mk = makeBox.SelectedIndex >= 0 ? makeKeys[makeBox.SelectedIndex] : null;
    // A null make applies no make filter, and the make is compared ignoring case. Entries with no
    // Models are listed last.
    engHits = data.Machines.Where(m => m.ModelFamily == fam && (mk == null || (m.Make ?? "").ToUpperInvariant() == mk.ToUpperInvariant()))
      .OrderBy(m => m.Models.Length == 0 ? 1 : 0).ThenBy(m => m.EngineLabel, new NaturalOrder()).ToList();
    FillEngines(autoPick);
  }
  private void FillEngines(bool autoPick = false) {
    // The current machine stays selected if the new hit list still contains it.
    var prev = curMachine;
    engList.BeginUpdate(); engList.Items.Clear();
    foreach (var m in engHits) {
      // The make is prefixed to the model only when the hits span more than one make.
      var it = new ListViewItem(new[] { (engHits.Select(x => x.Make).Distinct().Count() > 1 ? m.Make + " " : "") + m.Model, m.EngineLabel, m.YearsShort, m.Emissions });
      if (m.Family == "") it.ForeColor = Color.Gray;
      engList.Items.Add(it);
    }
    engList.EndUpdate();
    int at = prev == null ? -1 : engHits.IndexOf(prev);
    // With autoPick, the fallbacks in order are: the first entry with a Family and with models,
    // then the first entry with a Family, then row 0.
    if (at < 0 && autoPick) at = engHits.FindIndex(m => m.Family != "" && m.Models.Length > 0);
    if (at < 0 && autoPick) at = engHits.FindIndex(m => m.Family != "");
    if (at < 0 && autoPick && engHits.Count > 0) at = 0;
    // Selecting the row raises engList's SelectedIndexChanged, which calls EngineSelected.
    if (at >= 0) { engList.Items[at].Selected = true; engList.EnsureVisible(at); }
    else if (engHits.Count == 0) EngineSelected(null);
  }
}}
