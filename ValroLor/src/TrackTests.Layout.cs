/*
 * Runs a long series of screen-layout checks against a live MainForm. Each block sets the language
 * index L.Cur, calls ApplyLanguage, resizes the window and selects tabs, then compares control
 * bounds, measured text, focus, scroll bars and window styles. Failure strings from each block are
 * joined into the message passed to Ok. Form members are fetched by name through get and form
 * methods are run by name through call, so a renamed control or method ends in the shared catch.
 * Later blocks use state left by earlier ones, such as journeyTest and the current shipment read
 * back as dpi. The outer finally puts back the saved language index, the window size and ShotFile,
 * whatever failed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

namespace ValroLor {
    public static partial class TrackTests {
        /// <summary>
        /// Every check ends in its own Ok call, so a failing check does not stop the ones after it.
        /// Only an exception does, and it lands in the single catch, which reports one failure
        /// covering everything not yet run.
        /// </summary>
        static void LayoutTests(MainForm m, Func<string, object> get, Func<string, object[], object> call) {
            // The language index and window size at entry are saved here so the finally block can
            // restore both, however far the checks got.
            int lang = L.Cur;
            Size sized = m.Size;
            try {
            ((Control)get("langBox")).Focus();
            Pump();
            // right collects top-bar faults and gone collects tab-strip faults. Each entry starts
            // with the language code and width, such as a code followed by @1024, so a failure
            // names its exact case.
            List<string> right = new List<string>();
            List<string> gone = new List<string>();
            // Three widths times five language indices gives fifteen cases. The language is
            // applied before the resize, so the layout after the resize already has the new texts.
            foreach (int w in new int[] {1180, 1024, 1600}) {
                for (int i = 0; i < 5; i++) {
                    L.Cur = i;
                    call("ApplyLanguage", new object[0]);
                    m.Size = new Size(w, 760);
                    Pump();
                    Label brand = (Label)get("brandLabel");
                    ComboBox brandBox = (ComboBox)get("brandBox");
                    Label langLabel = (Label)get("langLabel");
                    ComboBox langBox = (ComboBox)get("langBox");
                    Label status = (Label)get("status");
                    Rectangle pb = In(m, brand), pbox = In(m, brandBox), pl = In(m, langLabel);
                    Rectangle pbox2 = In(m, langBox), ps = In(m, status);
                    // mid gives a rectangle's vertical centre with integer division: a box at Top
                    // 10 with Height 21 has its centre at 20.
                    Func<Rectangle, int> mid = r => r.Top + r.Height / 2;
                    // bad is true when any top-bar rule breaks. The language combo must end
                    // exactly 10 pixels from the client's right edge. Brand label, brand combo,
                    // status, language label and language combo must not overlap from left to
                    // right. The status must be wider than 100. The combos and language label must
                    // share a centre within one pixel, and the status within two. The measured
                    // text of both labels must fit their widths.
                    bool bad = pbox2.Right != m.ClientSize.Width - 10 ||
                               pl.Right > pbox2.Left ||
                               pb.Right > pbox.Left || pbox.Right > ps.Left ||
                               ps.Right > pl.Left ||
                               ps.Width <= 100 || Math.Abs(mid(pbox) - mid(pbox2)) > 1 ||
                               Math.Abs(mid(pbox) - mid(ps)) > 2 || Math.Abs(mid(pl) - mid(pbox2)) > 1 ||
                               TextRenderer.MeasureText(brand.Text, brand.Font).Width > pb.Width ||
                               TextRenderer.MeasureText(langLabel.Text, langLabel.Font).Width > pl.Width;
                    if (bad)
                        right.Add(L.Codes[i] + "@" + w + " brand " + pb + " " + pbox + " status " + ps
                            + " language " + pl + " " + pbox2 + " client " + m.ClientSize.Width);
                    TabControl tabs = (TabControl)get("mainTabs");
                    // The last tab's rectangle shows whether the strip wrapped or needed scroll
                    // arrows. Its right edge must stay within two pixels of the control's width,
                    // and its top must equal the first tab's top; a different top means a second
                    // row.
                    Rectangle last = tabs.GetTabRect(tabs.TabCount - 1);
                    if (last.Right > tabs.Width - 2 || last.Top != tabs.GetTabRect(0).Top)
                        gone.Add(L.Codes[i] + "@" + w + " last tab ends at " + last.Right + " of " + tabs.Width);
                    TabPage cli = (TabPage)get("pgClients");
                    // The Customers page must sit directly after the Sales page. Its caption must
                    // equal the current index's entry in L.All("erpTab"), so a caption left over
                    // from a language change is caught.
                    if (tabs.TabPages.IndexOf(cli) != tabs.TabPages.IndexOf((TabPage)get("pgSales")) + 1
                        || cli.Text != L.All("erpTab")[i])
                        gone.Add(L.Codes[i] + "@" + w + " Customers tab '" + cli.Text + "' at " + tabs.TabPages.IndexOf(cli));
                }
            }
            // Failures are joined with " | " only when there are any, so a passing check carries
            // just its description.
            Ok(right.Count == 0, "screen: top bar - Language glued to the right edge, labels uncut, nothing overlapping, "
                + "combos and status centred, 5 languages x 1180/1024/1600 px" +
                (right.Count > 0 ? ": " + string.Join(" | ", right.ToArray()) : ""));
            Ok(gone.Count == 0, "screen: the main tabs (with Customers after Sales & Documents) "
                + "fit on one row without scroll arrows, 5 languages x 1180/1024/1600 px" +
                (gone.Count > 0 ? ": " + string.Join(" | ", gone.ToArray()) : ""));

            // crammed collects cases where the hint beside the part box moves the box or is too
            // narrow. hint3 is overwritten several times, so its text is saved in keep and put
            // back after the loop.
            List<string> crammed = new List<string>();
            Label h3 = (Label)get("hint3");
            TextBox pBox = (TextBox)get("machPartBox");
            ((TabControl)get("mainTabs")).SelectedTab = (TabPage)get("pgFinder");
            ((TabControl)get("tabs")).SelectedTab = (TabPage)get("tm");
            Pump();
            string keep = h3.Text;
            foreach (int w in new int[] {1180, 1024}) {
                for (int i = 0; i < 5; i++) {
                    L.Cur = i;
                    call("ApplyLanguage", new object[0]);
                    m.Size = new Size(w, 760);
                    Pump();
                    List<int> lefts = new List<int>();
                    // The six hints go from the short one, through search phrases of rising
                    // length, and back to the first. A layout that grows with a long hint and does
                    // not shrink back therefore shows up as a different left edge.
                    string[] hints = new string[] {
                        L.T("orPart"),
                        L.F("searchAs", "w"),
                        L.F("searchAs", "water pump"),
                        L.F("searchAs", "fuel injection pump"),
                        L.F("searchAs", "cylinder head gasket set with seals and bolts"),
                        L.T("orPart"),
                    };
                    foreach (string hint in hints) {
                        h3.Text = hint;
                        Pump();
                        // The part box's left edge is recorded after each hint, giving six entries
                        // that must all be equal.
                        lefts.Add(In(m, pBox).Left);
                    }
                    // need is the wider of the two texts that must show whole: the plain hint and
                    // the phrase built from "fuel injection pump". Longer phrases may be cut,
                    // which is why AutoEllipsis must also be on.
                    int need = Math.Max(
                        TextRenderer.MeasureText(L.T("orPart"), h3.Font).Width,
                        TextRenderer.MeasureText(L.F("searchAs", "fuel injection pump"), h3.Font).Width);
                    // For example, lefts of 240, 240, 240, 262, 262, 240 hold two distinct values
                    // and fail. A hint label 180 wide fails as well when need is 195.
                    if (lefts.Distinct().Count() != 1 || need > h3.Width || !h3.AutoEllipsis)
                        crammed.Add(L.Codes[i] + "@" + w + " box x " + string.Join("/", lefts.Select(x => x.ToString()).ToArray())
                            + ", hint " + h3.Width + " needs " + need);
                }
            }
            h3.Text = keep;
            Ok(crammed.Count == 0, "screen: Machine tab - the part box stays still whatever the hint beside it says "
                + "(6 hints), the hint and 'Also searched as: fuel injection pump' uncut, "
                + "longer ones cut with '...', 5 languages x 1180/1024 px" +
                (crammed.Count > 0 ? ": " + string.Join(" | ", crammed.ToArray()) : ""));

            // cramped collects Sales & Documents failures at four window sizes. The document list
            // is first filled with thirty made-up documents, so its columns have real content to
            // fit.
            List<string> cramped = new List<string>();
            ((TabControl)get("mainTabs")).SelectedTab = (TabPage)get("pgSales");
            Pump();
            Panel ed = (Panel)get("sEd"), right2 = (Panel)get("sRight"), top = (Panel)get("sRightTop");
            // kept is the store's own Docs list, so documents added to it appear in the form's
            // list after RefreshDocs. few is a separate copy made by ToList; it is used to put the
            // original documents back when this block ends.
            List<ImsDoc> kept = ((ImsStore)get("ims")).Docs, few = kept.ToList();
            ListView dl = (ListView)get("sDocs");
            string[] names = {"Northwind Pump and Engine Trading Company", "ujuj",
                "Consolidated Borehole Drilling Works Group Holding", "Sam",
                "Greenfield Motor Spares Ltd"};
            string[] stat = {"valid", "open", "cancelled", "converted"};
            string[] ty = {"FAC", "PRO", "QUO"};
            // Index i cycles the type every 3, the status every 4 and the customer every 5, so the
            // 30 documents mix the combinations. Each fourth document from i = 1 gets the larger
            // price, giving the amount column a wide value, and the quantity alternates between 1
            // and 2.
            for (int i = 0; i < 30; i++) {
                ImsDoc d = new ImsDoc { No = ty[i % 3] + "-2026-" + (i + 1).ToString("0000"),
                    Type = ty[i % 3], Date = "2026-11-" + (1 + i % 28).ToString("00"),
                    Status = stat[i % 4], Created = "2026-11-07T10:" + i.ToString("00") + ":00",
                    CustName = names[i % 5], TvaRate = 19 };
                d.Lines.Add(new ImsLine { Number = "3800", Name = "Gasket", Qty = 1 + i % 2,
                    Price = i % 4 == 1 ? 1234567.89m : 245000m });
                kept.Add(d);
            }
            // The column-room rule applies only from width 1180. The line-edge rules apply at 1180
            // and above and at 1600.
            Size[] sizes = {new Size(1024, 740), new Size(1180, 760), new Size(1100, 740),
                new Size(1600, 900)};
            foreach (Size sz in sizes) {
                for (int i = 0; i < 5; i++) {
                    L.Cur = i;
                    call("ApplyLanguage", new object[0]);
                    call("RefreshDocs", new object[0]);
                    m.Size = sz;
                    Pump();
                    List<string> bad = new List<string>();
                    // The widths the form chose are saved first. Each column is then auto-sized to
                    // its content to learn fit, the width that content needs, and the saved widths
                    // are written back so the measuring leaves the layout as the form made it.
                    int[] width = dl.Columns.Cast<ColumnHeader>().Select(ch => ch.Width).ToArray();
                    int[] fit = new int[5];
                    for (int c = 0; c < 5; c++) {
                        dl.AutoResizeColumn(c, ColumnHeaderAutoResizeStyle.ColumnContent);
                        fit[c] = dl.Columns[c].Width;
                    }
                    for (int c = 0; c < 5; c++)
                        dl.Columns[c].Width = width[c];
                    int sum = width.Sum();
                    // room is the list width minus 4 and minus a vertical scroll bar's width. A
                    // list 600 wide with a 17-pixel bar gives room 579.
                    int room = dl.Width - 4 - SystemInformation.VerticalScrollBarWidth;
                    if (sz.Width >= 1180 && sum > room)
                        bad.Add("document columns " + sum + " > room " + room);
                    for (int c = 0; c < 5; c++) {
                        // condition is the header text width without padding, plus 12: the least a
                        // column needs to show its heading.
                        int condition = TextRenderer.MeasureText(dl.Columns[c].Text, dl.Font,
                            Size.Empty, TextFormatFlags.NoPadding).Width + 12;
                        // The floor differs by column. Column 2 needs only 60. Column 4 needs its
                        // content or heading width, capped at the larger of the heading width and
                        // 64. Every other column needs the larger of content and heading. With fit
                        // 90 and heading 50, column 4's floor is min(90, 64) = 64; with heading 70
                        // it is min(90, 70) = 70.
                        int floor = c == 4 ? Math.Min(Math.Max(fit[4], condition),
                                Math.Max(condition, 64))
                            : c == 2 ? 60
                            : Math.Max(fit[c], condition);
                        if (width[c] < floor) bad.Add("column " + dl.Columns[c].Text + " " + width[c] + " < " + floor);
                    }
                    // Each editor child named here must end within the editor panel's client
                    // width.
                    foreach (string child in new string[] {"sAddLine", "sLines", "sTotals", "sPayment",
                            "sPhone", "sPrintBl", "sAi", "sActivity", "sAddress"}) {
                        Control c = (Control)get(child);
                        if (c.Right > ed.ClientSize.Width)
                            bad.Add(child + " " + c.Right + ">" + ed.ClientSize.Width);
                    }
                    List<Control> rs = new List<Control>();
                    // The list's buttons are looked up by name, and a null result is skipped,
                    // leaving it out of the bounds and overlap checks.
                    foreach (string id in new string[] {"sDocFilter", "sSettings",
                            "sOpen", "sCancelDoc", "sConvert", "sCopyDocument",
                            "customerQuoteButton"}) {
                        Control c = (Control)get(id);
                        if (c != null) rs.Add(c);
                    }
                    // Each button must lie inside the top panel's client area, and a Button's
                    // measured text must fit its width.
                    foreach (Control c in rs)
                        if (c.Right > top.ClientSize.Width || c.Bottom > top.ClientSize.Height
                            || (c is Button && TextRenderer.MeasureText(c.Text, c.Font).Width > c.Width))
                            bad.Add(c.Text + "@" + c.Bounds);
                    // Every pair is compared once, a with each later b; seven buttons give 21
                    // pairs.
                    for (int a = 0; a < rs.Count; a++)
                        for (int b = a + 1; b < rs.Count; b++)
                            if (rs[a].Bounds.IntersectsWith(rs[b].Bounds))
                                bad.Add("overlap " + a + "/" + b);
                    // edge is the right side of the lines grid. The other long boxes must end
                    // exactly there; names that get returns as null are skipped.
                    int edge = ((Control)get("sLines")).Right;
                    foreach (string same in new string[] {"sAddLine", "sTotals",
                            "sPhone", "sAddress", "sActivity", "sRegistrationEdit",
                            "sDocumentDetails"}) {
                        Control c = (Control)get(same);
                        if (c != null && c.Right != edge) bad.Add(same + " ends at " + c.Right + ", the lines at " + edge);
                    }
                    // whole requires the following. The list panel must lie left of the editor and
                    // be at least 300 wide. From width 1180 the lines must reach at least 676, and
                    // at width 1600 beyond 900. Smaller windows are held only to the first two
                    // rules.
                    bool whole = right2.Right <= ed.Left && right2.Width >= 300
                        && (sz.Width < 1180 || edge >= 676) && (sz.Width < 1600 || edge > 900);
                    // A case also fails whenever the editor shows a horizontal scroll bar,
                    // whatever the other rules found.
                    if (bad.Count > 0 || ed.HorizontalScroll.Visible || !whole)
                        cramped.Add(L.Codes[i] + "@" + sz.Width + "x" + sz.Height + " list "
                            + right2.Bounds + " invoice " + ed.Bounds + " edge " + edge
                            + (ed.HorizontalScroll.Visible ? " SCROLLS SIDEWAYS" : "")
                            + " " + string.Join(", ", bad.ToArray()));
                }
            }
            // Clearing kept and adding few back restores the store's document list in place, and
            // RefreshDocs redraws the list from it.
            kept.Clear();
            kept.AddRange(few);
            call("RefreshDocs", new object[0]);
            Ok(cramped.Count == 0,
                "screen: Sales & Documents - the document list on the left (300 at least); "
                + "at 1024 x 740 and 1100 x 740 the invoice is whole without scrolling "
                + "sideways; from 1180 x 760 its long boxes end on one edge and the "
                + "document list's columns fit (30 documents: number, date and amount whole, "
                + "Status 64, Customer 60 at least); the list's buttons wrap uncut; 5 languages" +
                (cramped.Count > 0 ? ": " + string.Join(" | ", cramped.ToArray()) : ""));

            ((TabControl)get("mainTabs")).SelectedTab = (TabPage)get("pgFinder");
            // The window returns to its entry size before the key checks, which put two probe
            // boxes into the form.
            m.Size = sized;
            Pump();
            // fx is a one-line box and fy a multiline one. Both are sent to the back of the
            // z-order before messages are posted to them.
            TextBox fx = new TextBox { Left = 2, Top = 2, Width = 40 };
            TextBox fy = new TextBox { Left = 2, Top = 30, Width = 40, Height = 40, Multiline = true };
            m.Controls.Add(fx);
            m.Controls.Add(fy);
            fx.SendToBack();
            fy.SendToBack();
            Pump();
            StringBuilder seen1 = new StringBuilder(), seen2 = new StringBuilder();
            // Each KeyPress appends the character code and a space, so the results read like "13
            // 27 97 " and can be compared whole.
            fx.KeyPress += (s, e) => seen1.Append((int)e.KeyChar + " ");
            fy.KeyPress += (s, e) => seen2.Append((int)e.KeyChar + " ");
            // Message 258 with each code is posted to both boxes. The check below expects seen1 ==
            // "97 " for the one-line box and seen2 == "13 27 97 " for the multiline one.
            foreach (int k in new int[] {13, 27, 97 }) {
                PostMessage(fx.Handle, 258, (IntPtr)k, IntPtr.Zero);
                PostMessage(fy.Handle, 258, (IntPtr)k, IntPtr.Zero);
            }
            Pump();
            ComboBox probeCustomer = (ComboBox)get("sCustomer");
            // FindWindowEx looks for the child window of class Edit inside the customer combo.
            // purged requires that window to be found before Quiet.Eats is asked about it.
            IntPtr probeEdit = FindWindowEx(probeCustomer.Handle, IntPtr.Zero, "Edit", null);
            // purged expects Quiet.Eats to be true for codes 13 and 27 on the quick-track box, for
            // 13 on the combo's edit window and for 13 on the language box. It expects false for
            // 13 on listBox and for 97 on the quick-track box.
            bool purged = Quiet.Eats(((Control)get("trQuick")).Handle, 13)
                && Quiet.Eats(((Control)get("trQuick")).Handle, 27) && probeEdit != IntPtr.Zero
                && Quiet.Eats(probeEdit, 13) && Quiet.Eats(((Control)get("langBox")).Handle, 13)
                && !Quiet.Eats(((Control)get("listBox")).Handle, 13)
                && !Quiet.Eats(((Control)get("trQuick")).Handle, 97);
            // was is the Quiet.Boxes count before the four calls, so exactly four new entries are
            // expected, whatever earlier checks left there.
            int was = Quiet.Boxes.Count;
            DialogResult a1 = Quiet.Box(m, "test question", "Parts Desk", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            DialogResult a2 = Quiet.Box("test note", "Parts Desk");
            DialogResult a3 = Quiet.Box(m, "test save", "Parts Desk", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            DialogResult a4 = Quiet.Box(m, "keep", "Parts Desk", MessageBoxButtons.YesNo, MessageBoxIcon.Question, DialogResult.Yes);
            // silent expects each call to return a set answer: No for a YesNo question, OK for a
            // plain note, Cancel for YesNoCancel, and Yes where Yes is passed as the last
            // argument. Quiet.On must be true, and the last recorded entry must be "keep".
            bool silent = Quiet.On && a1 == DialogResult.No && a2 == DialogResult.OK && a3 == DialogResult.Cancel && a4 == DialogResult.Yes
                && Quiet.Boxes.Count == was + 4 && Quiet.Boxes.Last() == "keep";
            Ok(seen1.ToString() == "97 " && seen2.ToString() == "13 27 97 " && purged && silent,
                "screen: no 'ding' - Enter and Escape never reach a one-line box (quick track, a combo box's edit, "
                + "the language box) as characters, a box of several lines keeps them; a test run shows no message box ("
                + seen1 + "/" + seen2 + ", eats " + purged + ", boxes " + silent + ")");
            m.Controls.Remove(fx);
            m.Controls.Remove(fy);
            fx.Dispose();
            fy.Dispose();
            // The status label is cast to OneLineLabel because the check reads its Cut property.
            // Its text is saved here and put back after.
            OneLineLabel status2 = (OneLineLabel)get("status");
            string keep3 = status2.Text;
            // The long text is repeated twice, joined with a dash, which makes it far wider than
            // the status can show in an 800-pixel window.
            status2.Text = string.Join("  -  ", Enumerable.Repeat("401,913 part numbers, 441,220 links,"
                + " 125,696 machines - loaded in 5.0 s", 2).ToArray());
            m.Size = new Size(800, 600);
            Pump();
            int sRows = -1, eRows = -1;
            // The label is drawn into a bitmap of its own size and every pixel is scanned. sRows
            // and eRows end as the first and last rows holding a pixel whose red, green and blue
            // are all below 110. Both stay -1 if there is none.
            using (Bitmap bmp = new Bitmap(status2.Width, status2.Height)) {
                status2.DrawToBitmap(bmp, new Rectangle(0, 0, status2.Width, status2.Height));
                for (int y = 0; y < bmp.Height; y++)
                    for (int x = 0; x < bmp.Width; x++) {
                        Color px = bmp.GetPixel(x, y);
                        if (px.R < 110 && px.G < 110 && px.B < 110) {
                            if (sRows < 0) sRows = y;
                            eRows = y;
                        }
                    }
            }
            // One line of text spans fewer rows than the font height plus 2. With font height 15,
            // rows 4 to 17 pass (13 < 17), while rows 2 to 30 fail. Cut must also be true.
            bool grown = status2.Cut && sRows >= 0 && eRows - sRows < status2.Font.Height + 2;
            status2.Text = keep3;
            m.Size = new Size(1180, 760);
            Pump();
            Ok(grown, "screen: top bar - in an 800-pixel window a long status stays on one line, cut with '...' "
                + "(text rows " + sRows + "-" + eRows + ", font " + status2.Font.Height + ")");

            // boxes holds one summary per language of the free-time block on the tracking sub-tab
            // at 1180 x 760. A case fails through the word CUT in its summary.
            List<string> boxes = new List<string>();
            m.Size = new Size(1180, 760);
            for (int i = 0; i < 5; i++) {
                L.Cur = i;
                call("ApplyLanguage", new object[0]);
                ((TabControl)get("mainTabs")).SelectedTab = (TabPage)get("pgLanded");
                ((TabControl)get("lcTabs")).SelectedTab = (TabPage)get("lcTabTrack");
                Pump();
                TabPage track = (TabPage)get("lcTabTrack");
                // The sub-tab is scrolled to the top before FitTrackBody, so free is measured on
                // an unscrolled page.
                track.AutoScrollPosition = Point.Empty;
                call("FitTrackBody", new object[0]);
                Pump();
                Rectangle free = In(track, (Control)get("tkFree"));
                bool cut = free.Top < 0 || free.Bottom > track.ClientSize.Height;
                Control tkLine = (Control)get("tkMid");
                Control tkSteps = (Control)get("tkSteps");
                Control tkPick = (Control)get("tkPickBar");
                Control tkBoxBar = (Control)get("tkBoxBar");
                DataGridView tkBoxes = (DataGridView)get("tkBoxes");
                // tkBoxesHeight adds up the containers' lane: the bar, the grid header, two
                // template rows, 3 pixels and the free-time block. tkStepsHeight adds the timeline
                // grid and its pick bar.
                int tkBoxesHeight = tkBoxBar.Height + tkBoxes.ColumnHeadersHeight + 2 * tkBoxes.RowTemplate.Height + 3
                    + ((Control)get("tkFree")).Height;
                int tkStepsHeight = tkSteps.Height + tkPick.Height;
                bool tkStackedLanes = (bool)get("tkStacked");
                // spare is what the page has left below the lanes. When tkStacked is true the
                // lanes are stacked with 6 pixels between them; otherwise the taller lane decides.
                // With a page 600 high, tkMid at 120 and lanes of 300 and 250 side by side, spare
                // is 600 - (120 + 300 + 2) = 178.
                int spare = track.ClientSize.Height - (tkLine.Top
                    + (tkStackedLanes ? tkBoxesHeight + 6 + tkStepsHeight : Math.Max(tkBoxesHeight, tkStepsHeight)) + 2);
                string me = L.Codes[i] + " " + free.Bottom + "/" + track.ClientSize.Height
                    + " (" + spare + " px to spare)" + (tkStackedLanes ? " one column" : "")
                    + (cut ? " CUT" : "")
                    + " [" + string.Join(" ", tkBoxes.Columns.Cast<DataGridViewColumn>().Select(c => c.Width.ToString()).ToArray())
                    + " / " + tkBoxes.ClientSize.Width + "]";
                boxes.Add(me);
            }
            // CUT can end a summary or be followed by a space, hence both EndsWith and Contains.
            Ok(!boxes.Any(x => x.EndsWith("CUT") || x.Contains("CUT ")),
                "screen: the free-time block is fully in sight at 1180 x 760 (bottom / visible height): " + string.Join(", ", boxes.ToArray()));

            // narrow collects clipped controls per size and language. spot records whether the
            // tracking lanes were stacked, and both of the following checks use it.
            List<string> narrow = new List<string>();
            List<string> spot = new List<string>();
            Size[] tkSizes = {new Size(1024, 740), new Size(1024, 768), new Size(1100, 760), new Size(1180, 760)};
            foreach (Size sz in tkSizes)
                for (int i = 0; i < 5; i++) {
                    L.Cur = i;
                    call("ApplyLanguage", new object[0]);
                    m.Size = sz;
                    ((TabControl)get("mainTabs")).SelectedTab = (TabPage)get("pgLanded");
                    ((TabControl)get("lcTabs")).SelectedTab = (TabPage)get("lcTabTrack");
                    Pump();
                    TabPage track = (TabPage)get("lcTabTrack");
                    Panel body = (Panel)get("tkBody");
                    track.AutoScrollPosition = Point.Empty;
                    Pump();
                    List<string> cut = new List<string>();
                    // Each named control's screen rectangle is tested against the client area of
                    // each ancestor, up to but not including the tracking page. The first ancestor
                    // that does not contain it is reported with how far the control reaches past
                    // its right and bottom edges, and the walk stops there.
                    foreach (string n in new string[] {"tkRateCur", "tkDemRate", "tkDetRate", "tkStoRate",
                        "tkSource", "tkDemDays", "tkLRate", "tkFirstDayC", "tkActD"}) {
                        Control c = (Control)get(n);
                        Rectangle onScreen = c.Parent.RectangleToScreen(c.Bounds);
                        for (Control p = c.Parent; p != null && p != track; p = p.Parent) {
                            Rectangle clip = p.RectangleToScreen(p.ClientRectangle);
                            if (!clip.Contains(onScreen)) {
                                cut.Add(n + " cut by " + p.GetType().Name + " (" + (onScreen.Right - clip.Right)
                                    + " px right, " + (onScreen.Bottom - clip.Bottom) + " px down)");
                                break;
                            }
                        }
                    }
                    // whole asks whether a grid column shows enough of itself. Its displayed width
                    // must reach the smaller of its width and the larger of 30 and its minimum
                    // width. A column 80 wide with minimum 20 passes once 30 pixels show; a column
                    // 25 wide needs all 25.
                    Func<DataGridView, string, bool> whole = (g, col) => {
                        int idx = g.Columns[col].Index;
                        return g.GetColumnDisplayRectangle(idx, true).Width
                            >= Math.Min(g.Columns[col].Width, Math.Max(30, g.Columns[col].MinimumWidth));
                    };
                    DataGridView gate = (DataGridView)get("tkBoxes");
                    DataGridView tkBoard = (DataGridView)get("tkSteps");
                    foreach (string col in new string[] { "num", "chk", "size", "seal", "notes" })
                        if (!whole(gate, col)) cut.Add("containers' column " + col + " cut");
                    foreach (string col in new string[] { "step", "plan", "act", "place", "note" })
                        if (!whole(tkBoard, col)) cut.Add("timeline's column " + col + " cut");
                    // The body may be taller than the page, since the rest is reached by scrolling
                    // down, but it may never be wider. The page's display rectangle must be at
                    // least as tall as the body, so the body's bottom can be scrolled to.
                    if (body.Width > track.ClientSize.Width || track.HorizontalScroll.Visible)
                        cut.Add("sideways: body " + body.Width + " in " + track.ClientSize.Width);
                    if (track.DisplayRectangle.Height < body.Height)
                        cut.Add("scroll range " + track.DisplayRectangle.Height + " < body " + body.Height);
                    string tag = L.Codes[i] + "@" + sz.Width + "x" + sz.Height;
                    spot.Add(tag + ((bool)get("tkStacked") ? " one column" : " side by side"));
                    if (cut.Count > 0) narrow.Add(tag + ": " + string.Join(", ", cut.ToArray()));
                }
            m.Size = new Size(1180, 760);
            Pump();
            Ok(narrow.Count == 0,
                "screen: Containers & tracking at 1024 x 740, 1024 x 768, 1100 x 760 and 1180 x 760, 5 languages - "
                + "free time, containers and timeline uncut on the right, the rest reached by scrolling down (" +
                string.Join(", ", spot.ToArray()) + ")" +
                (narrow.Count > 0 ? ": " + string.Join(" | ", narrow.ToArray()) : ""));
            // At 1180 x 760, every language must keep the lanes side by side. The entries come
            // from spot, filtered by the size in their tag.
            Ok(spot.Where(x => x.Contains("@1180x760")).All(x => x.EndsWith("side by side")),
                "screen: Containers & tracking at 1180 x 760 keeps the timeline beside the containers in every language");

            // Language index 1 stays in effect for the whole resize sequence.
            L.Cur = 1;
            call("ApplyLanguage", new object[0]);
            Pump();
            TabPage lcTabTrack = (TabPage)get("lcTabTrack");
            Panel tkBody = (Panel)get("tkBody");
            Func<string> range = () => "body " + tkBody.Height + ", range " + lcTabTrack.DisplayRectangle.Height
                + (lcTabTrack.HorizontalScroll.Visible ? ", sideways bar" : "");
            Func<bool> fits = () => !lcTabTrack.HorizontalScroll.Visible
                && lcTabTrack.DisplayRectangle.Height >= tkBody.Height;
            List<string> resized = new List<string>();
            bool settled = true;
            // The sizes go down in height, up, and down again. The scroll range must therefore
            // follow the page both ways, including after returning to a height it has already
            // seen.
            foreach (Size s in new Size[] { new Size(1024, 740), new Size(1024, 600), new Size(1180, 760), new Size(1024, 600) }) {
                m.Size = s;
                Pump();
                bool ok = fits();
                // At height 600 the body must be taller than the page. The page is scrolled to the
                // end, and the lower of the two rate controls must then lie wholly in view.
                if (s.Height == 600) {
                    lcTabTrack.AutoScrollPosition = new Point(0, tkBody.Height);
                    Pump();
                    Rectangle[] gate = { In(lcTabTrack, (Control)get("tkFirstDayC")), In(lcTabTrack, (Control)get("tkActD")) };
                    // topmost takes the rectangle with the largest Bottom. Because OrderBy is
                    // stable, the second in the array is taken on a tie.
                    Rectangle topmost = gate.OrderBy(r => r.Bottom).Last();
                    ok = ok && tkBody.Height > lcTabTrack.ClientSize.Height && topmost.Bottom <= lcTabTrack.ClientSize.Height
                        && topmost.Top >= 0;
                    // The page is scrolled back to the top so the next size starts unscrolled.
                    lcTabTrack.AutoScrollPosition = Point.Empty;
                    Pump();
                }
                // settled stays true only while every size passes; each entry in resized marks its
                // own failure with WRONG.
                settled &= ok;
                resized.Add(s.Width + "x" + s.Height + ": " + range() + (ok ? "" : " WRONG"));
            }
            Ok(settled, "screen: the sub-tab's scroll range follows a window resized while it shows "
                + "(1024x740, 1024x600 scrolled to the end, back to 1180x760, 1024x600 again), "
                + "never a sideways bar: " + string.Join("; ", resized.ToArray()));
            m.Size = new Size(1180, 760);
            Pump();
            L.Cur = 0;
            call("ApplyLanguage", new object[0]);

            ((TabControl)get("mainTabs")).SelectedTab = (TabPage)get("pgTransit");
            Pump();
            Label trEmpty = (Label)get("trEmpty");
            TextBox trSearch = (TextBox)get("trSearch");
            ListView trList = (ListView)get("trList");
            // A search matching nothing must empty the list and show the filtered-empty message.
            // Clearing the search must bring rows back and hide that message.
            trSearch.Text = "NO-SUCH-SHIPMENT";
            Pump();
            bool shIdle = trList.Items.Count == 0 && trEmpty.Visible && trEmpty.Text == L.T("tkEmptyFiltered");
            trSearch.Text = "";
            Pump();
            bool shBlank = trList.Items.Count > 0 && !trEmpty.Visible;
            // The private field trAll is replaced through reflection, first with an empty list and
            // later with one closed shipment. This lets ShowTransit be seen with no shipments and
            // with only hidden ones.
            System.Reflection.FieldInfo shTf = typeof(MainForm).GetField("trAll",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            shTf.SetValue(m, new List<Shipment>());
            call("ShowTransit", new object[0]);
            Button shTrack = (Button)get("trTrack");
            bool shGrid = trList.GridLines;
            // With nothing followed, the note must start with the first-time text and name both
            // ways to start. It must be more than 30 high, the list must have no grid lines, and
            // Track must be disabled.
            bool shFirst = trEmpty.Visible && trEmpty.Text.StartsWith("No container followed yet.")
                && trEmpty.Text.Contains("'Containers & tracking': add the B/L or the containers, then click 'Save'")
                && trEmpty.Text.Contains("'Track a number' above")
                && trEmpty.Height > 30 && !shGrid && !shTrack.Enabled;
            // A shipment whose tracking is marked Closed is expected to be counted in the note as
            // one delivered or closed, with the tick-box hint.
            Shipment shClosed = new Shipment { Id = "SHP-TEST-CLOSED", Name = "closed" };
            shClosed.Tracking = new ShipTracking { MasterBl = "MEDUA1234567", Closed = true };
            shTf.SetValue(m, new List<Shipment> { shClosed });
            call("ShowTransit", new object[0]);
            bool shDone = trEmpty.Visible && trEmpty.Text.StartsWith("No shipment in transit.")
                && trEmpty.Text.Contains("1 delivered or closed: tick 'Show delivered and closed'");
            // After RefreshTransit and selecting the first row, when there is one, grid lines must
            // be on and Track enabled.
            call("RefreshTransit", new object[0]);
            if (trList.Items.Count > 0) trList.Items[0].Selected = true;
            Pump();
            bool shKept = trList.GridLines && shTrack.Enabled;
            Ok(shIdle && shBlank && shFirst && shDone && shKept,
                "screen: the empty list explains itself - nothing followed yet (the way to start, with Save; no grid lines through the hint; Track greyed), "
                + "nothing matching the filters, or only delivered / closed shipments hidden by the tick box ("
                + shIdle + shBlank + shFirst + shDone + shKept + ")");

            m.ShotFile = "";
            TextBox qBox = (TextBox)get("trQuick");
            Label trStat = (Label)get("trStatus");
            Label trNote = (Label)get("trQuickHint");
            qBox.Text = "MSKU 123456 5";
            call("QuickTrackRun", new object[0]);
            string shText = trStat.Text, noteDefault = trNote.Text;
            // This number is run through a key-down of code 13 sent to the box, so the check
            // covers the key starting the run. The note is read before that, after the text
            // change, and trStat is cleared so the status read afterwards can only come from that
            // run.
            qBox.Text = "XYZ12345678";
            trStat.Text = "";
            qBox.Focus();
            Pump();
            string noCarrier = trNote.Text;
            SendMessage(qBox.Handle, 0x100, (IntPtr)13, IntPtr.Zero);
            Pump();
            string shEnter = trStat.Text;
            // Nine characters do not have the container-number shape and must be refused. The
            // note's colour is read after this run and must be Firebrick.
            qBox.Text = "MSKU12345";
            call("QuickTrackRun", new object[0]);
            string shBad = trStat.Text;
            Color noteColour = trNote.ForeColor;
            // With two numbers in one paste, only the first is looked up and the status must say
            // so.
            qBox.Text = "MSKU1234565, CSQU3054383";
            call("QuickTrackRun", new object[0]);
            string shFirstOnly = trStat.Text;
            m.ShotFile = null;
            // The first status is compared whole; the others are compared by their start.
            Ok(shText == "MSKU 123456 5 copied - opening the Maersk page (line guessed from the container prefix, please check). Paste it there (Ctrl+V) if the page does not show it."
                && shEnter.StartsWith("XYZ12345678 copied - the line is not known from this number yet: opening track-trace.com")
                && shBad.StartsWith("MSKU12345 is not a container number")
                && shFirstOnly.StartsWith("Only the first of the 2 numbers pasted is looked up: MSKU 123456 5 copied - opening the Maersk page"),
                "screen: quick track - status of a guessed line, Enter in the box runs it, a wrong shape is refused, one number at a time: "
                + shText + " | " + shEnter + " | " + shBad + " | " + shFirstOnly);

            // The run is repeated with a good number so the note holds an answer while the row is
            // measured at 1024, 1180 and 1024 again.
            qBox.Text = "MSKU 123456 5";
            m.ShotFile = "";
            call("QuickTrackRun", new object[0]);
            m.ShotFile = null;
            Control qBtn = (Control)get("trQuickB");
            List<string> answerBad = new List<string>();
            bool answerRows = true;
            foreach (int wAnswer in new int[] { 1024, 1180, 1024 }) {
                m.Size = new Size(wAnswer, 760);
                Pump();
                // The note must start above the button's bottom and end inside its parent. The
                // parent row must stay under twice the button's height, which holds it to one line
                // beside the button.
                bool rowOk = trNote.Top < qBtn.Bottom && trNote.Right <= trNote.Parent.ClientSize.Width
                    && trNote.Parent.Height < 2 * qBtn.Height;
                answerRows &= rowOk;
                answerBad.Add(wAnswer + ": row " + trNote.Parent.Height + ", note " + trNote.Bounds
                    + (rowOk ? "" : " WRONG"));
            }
            m.Size = new Size(1180, 760);
            Pump();
            // noteDefault == shText requires the first run's status to have gone to the note as
            // well.
            Ok(noteDefault == shText && noCarrier == L.T("tkQuickHint") && noteColour == Color.Firebrick
                && trNote.Height < 2 * trNote.Font.Height && answerRows,
                "screen: quick track - the answer also shows in the quick-track row (one line beside the button, "
                + "at 1024 and 1180 px), the hint comes back when the box changes, a refusal in red: "
                + string.Join("; ", answerBad.ToArray()));

            ImsStore ims = (ImsStore)get("ims");
            ImsItem closeTest = ims.AddItem("Cummins", "3978818", "BEARING,MAIN", "A-12", 5200, 5, 0, 0, "", false, "main", "");
            ((TabControl)get("mainTabs")).SelectedTab = (TabPage)get("pgInv");
            call("RefreshInventory", new object[0]);
            ListView invList = (ListView)get("invList");
            Button closeBtn = (Button)get("fCancel");
            invList.Items[0].Selected = true;
            call("InvMode", new object[] { "history" });
            // The button caption is read in history mode, again after a language change with that
            // mode still open, and then in receive mode.
            string b1 = closeBtn.Text;
            L.Cur = 1;
            call("ApplyLanguage", new object[0]);
            string b2 = closeBtn.Text;
            call("InvMode", new object[] { "receive" });
            string b3 = closeBtn.Text;
            Ok(b1 == "Close" && b2 == "Fermer" && b3 == "Annuler",
                "screen: inventory history - 'Close' ("
                + b1 + "), kept after a language change (" + b2 + "); 'Cancel' in the other forms (" + b3 + ")");
            // A receive movement is recorded so the history has rows to compare after each
            // language change.
            ims.Receive(closeTest.Id, 3, 1200, "Demo supplier", "FAC-TEST-1", "", "IN", "main");
            Label invMode = (Label)get("invMode");
            ListView fHist = (ListView)get("fHist");
            Label lQty = (Label)get("lQty"), lNote = (Label)get("lNote");
            TextBox fQty = (TextBox)get("fQty"), fNote = (TextBox)get("fNote"), fReason = (TextBox)get("fReason");
            Label lReason = (Label)get("lReason");
            // expect is the item's number and name joined by two spaces, the argument the mode
            // titles are formatted with.
            string expect = closeTest.Number + "  " + closeTest.Name;
            List<string> modes = new List<string>();
            List<string> order = new List<string>();
            // show reselects the first row, and press sets the language index and applies it. Each
            // sub-check starts with press(0) and show() so every mode opens from the same state.
            Action show = () => { invList.Items[0].Selected = true; };
            Action<int> press = lc => { L.Cur = lc; call("ApplyLanguage", new object[0]); };
            press(0);
            show();
            call("InvMode", new object[] { "history" });
            // For indices 1 to 4, the history title, the second column of every history row and
            // the button caption must follow the language. The rows are compared in order with the
            // movements' translated types, and an empty movement list fails.
            for (int i = 1; i < 5; i++) {
                press(i);
                List<string> hist = ims.MovesOf(closeTest.Id).Select(mv => L.T("mv" + mv.Type)).ToList();
                List<string> got = fHist.Items.Cast<ListViewItem>().Select(r => r.SubItems[1].Text).ToList();
                if (invMode.Text != L.F("mHistory", expect)) modes.Add(L.Codes[i] + " history title '" + invMode.Text + "'");
                if (hist.Count == 0 || !hist.SequenceEqual(got))
                    modes.Add(L.Codes[i] + " history rows " + string.Join("/", got.ToArray()) + " (want " + string.Join("/", hist.ToArray()) + ")");
                if (closeBtn.Text != L.T("btnClose")) modes.Add(L.Codes[i] + " history button '" + closeBtn.Text + "'");
                // Only index 3 is written into order, as a sample shown in the message.
                if (i == 3) order.Add("de: '" + invMode.Text + "', " + string.Join("/", got.ToArray()) + ", '" + closeBtn.Text + "'");
            }
            press(0);
            show();
            call("InvMode", new object[] { "receive" });
            // Values typed in receive mode must survive a change to index 3, while the title,
            // labels and button change.
            fQty.Text = "7";
            fNote.Text = "kept";
            press(3);
            if (invMode.Text != L.F("mReceive", expect) || fQty.Text != "7" || fNote.Text != "kept"
                    || lQty.Text != L.T("fQtyReceived") || closeBtn.Text != L.T("btnCancel"))
                modes.Add("de receive '" + invMode.Text + "' qty '" + fQty.Text + "' note '" + fNote.Text
                    + "' label '" + lQty.Text + "'");
            press(0);
            show();
            // Edit mode must show "3" in the quantity box when it opens. The typed 4 and reason
            // must then survive a change to index 1, with the reason box enabled.
            call("InvMode", new object[] { "edit" });
            string keptQty = fQty.Text;
            fQty.Text = "4";
            fReason.Text = "count";
            press(1);
            if (invMode.Text != L.F("mEdit", expect) || keptQty != "3" || fQty.Text != "4"
                    || fReason.Text != "count" || !fReason.Enabled || lQty.Text != L.T("fQtyStock")
                    || lReason.Text != L.T("fQtyReason"))
                modes.Add("fr edit quantity '" + invMode.Text + "' shown '" + keptQty + "' qty '" + fQty.Text
                    + "' reason '" + fReason.Text + "' labels '" + lQty.Text + "' / '" + lReason.Text + "'");
            press(0);
            show();
            call("InvMode", new object[] { "edit" });
            fNote.Text = "edited";
            press(2);
            if (invMode.Text != L.F("mEdit", expect) || fNote.Text != "edited" || lNote.Text != L.T("fNotes"))
                modes.Add("es edit '" + invMode.Text + "' note '" + fNote.Text + "' label '" + lNote.Text + "'");
            press(0);
            call("InvMode", new object[] { "add" });
            press(4);
            if (invMode.Text != L.T("mAdd") || lQty.Text != L.T("fQty"))
                modes.Add("zh add '" + invMode.Text + "' label '" + lQty.Text + "'");
            closeBtn.PerformClick();
            press(0);
            show();
            call("InvMode", new object[] { "history" });
            Pump();
            // Focus is put in the history list before Close is pressed. GetFocus must then return
            // the inventory list's handle, and the message names where focus went instead.
            fHist.Focus();
            Pump();
            bool focusInList = GetFocus() == fHist.Handle;
            closeBtn.PerformClick();
            Pump();
            IntPtr back = GetFocus();
            if (!focusInList || back != invList.Handle)
                modes.Add("after Close the keyboard is in "
                    + (back == invList.Handle ? "the list" : back == fHist.Handle ? "the hidden history"
                        : "0x" + back.ToString("X"))
                    + " (was in the history " + focusInList + ")");
            Ok(modes.Count == 0,
                "screen: inventory - an open panel follows a language change: title, history rows, labels; "
                + "what was typed stays; closed, the keyboard back in the list ("
                + string.Join("; ", order.ToArray()) + ")" +
                (modes.Count > 0 ? ": " + string.Join(" | ", modes.ToArray()) : ""));

            TabControl mt = (TabControl)get("mainTabs");
            Label sTitle = (Label)get("sDocTitle");
            mt.SelectedTab = (TabPage)get("pgSales");
            Pump();
            L.Cur = 0;
            call("ApplyLanguage", new object[0]);
            // NewDoc runs at index 0; for indices 1 to 4 the title must be the new-document text.
            // An opened document must then show its number, three blanks and its translated status
            // in brackets.
            call("NewDoc", new object[0]);
            List<string> titles = new List<string>();
            bool drawn = true;
            for (int i = 1; i < 5; i++) {
                L.Cur = i;
                call("ApplyLanguage", new object[0]);
                titles.Add(sTitle.Text);
                drawn &= sTitle.Text == L.All("newDoc")[i];
            }
            // held is built only in memory and passed to LoadDoc.
            ImsDoc held = new ImsDoc { No = "FAC-TEST-0001", Type = "FAC", Date = "2026-10-20",
                Status = "valid", Payment = "CASH" };
            L.Cur = 0;
            call("ApplyLanguage", new object[0]);
            call("LoadDoc", new object[] { held });
            for (int i = 1; i < 5; i++) {
                L.Cur = i;
                call("ApplyLanguage", new object[0]);
                titles.Add(sTitle.Text);
                drawn &= sTitle.Text == held.No + "   (" + L.All("st_valid")[i] + ")";
            }
            L.Cur = 0;
            call("ApplyLanguage", new object[0]);
            call("NewDoc", new object[0]);
            // The title check only means something if the five new-document texts differ, hence
            // the Distinct count of 5.
            Ok(drawn && L.All("newDoc").Distinct().Count() == 5,
                "screen: the Sales title follows a language change - a new document and the status of one opened, "
                + "4 languages: " + string.Join(" | ", titles.ToArray()));

            // For each language, the two date labels must show their text whole and each button
            // needs 8 pixels beyond its text. From left to right, label, date, label, date,
            // refresh and copy must not overlap.
            List<string> reports = new List<string>();
            for (int i = 0; i < 5; i++) {
                L.Cur = i;
                call("ApplyLanguage", new object[0]);
                Label wt = (Label)get("lrFrom"), wd = (Label)get("lrTo");
                Control wf = (Control)get("rFrom"), wo = (Control)get("rTo");
                Button wr = (Button)get("rRefresh"), wc = (Button)get("rCopy");
                foreach (Label lab in new Label[] { wt, wd })
                    if (TextRenderer.MeasureText(lab.Text, lab.Font).Width > lab.ClientSize.Width)
                        reports.Add(L.Codes[i] + " label '" + lab.Text + "' " + lab.Width);
                foreach (Button btn in new Button[] { wr, wc })
                    if (TextRenderer.MeasureText(btn.Text, btn.Font).Width + 8 > btn.ClientSize.Width)
                        reports.Add(L.Codes[i] + " button '" + btn.Text + "' " + btn.Width);
                if (wf.Left < wt.Right || wd.Left < wf.Right || wo.Left < wd.Right || wr.Left < wo.Right || wc.Left < wr.Right)
                    reports.Add(L.Codes[i] + " overlap " + wt.Bounds + wf.Bounds + wd.Bounds + wo.Bounds + wr.Bounds + wc.Bounds);
            }
            Ok(reports.Count == 0,
                "screen: Reports - 'From' / 'To' whole in the 5 languages (es 'Desde' / 'Hasta'), dates and buttons one after the other"
                + (reports.Count > 0 ? ": " + string.Join(" | ", reports.ToArray()) : ""));

            // Each row names a label first, then the controls that share its line; a label hidden
            // in the current layout is skipped.
            string[][] header = {
                new string[] { "lcLTerm", "lcTerm" },
                new string[] { "lcLPlace", "lcPlace", "lcPlaceKind" },
                new string[] { "lcLMode", "lcMode" },
                new string[] { "lcLRole", "lcRole" },
                new string[] { "lcLOrigin", "lcOriginC", "lcOrigin" },
                new string[] { "lcLDest", "lcDestC", "lcDest" },
                new string[] { "lcLSupplier", "lcSupplier" },
                new string[] { "lcLCur", "lcInvCur", "lcRepCur" },
                new string[] { "lcLInvRate", "lcInvRate" } };
            List<string> hdr = new List<string>();
            List<string> hdrHeights = new List<string>();
            mt.SelectedTab = (TabPage)get("pgLanded");
            Pump();
            foreach (int w in new int[] { 1024, 1100, 1180 }) {
                for (int i = 0; i < 5; i++) {
                    L.Cur = i;
                    call("ApplyLanguage", new object[0]);
                    m.Size = new Size(w, 760);
                    Pump();
                    foreach (string[] line in header) {
                        Label lab = (Label)get(line[0]);
                        Rectangle lr = In(m, lab);
                        if (!lab.Visible) continue;
                        for (int k = 1; k < line.Length; k++) {
                            Rectangle br = In(m, (Control)get(line[k]));
                            // Centres are compared with integer division and may differ by up to
                            // 6. A box starting left of its label's right edge also fails. A label
                            // from 100 to 120 and a box from 98 to 122 both centre at 110 and
                            // pass.
                            if (Math.Abs((lr.Top + lr.Bottom) / 2 - (br.Top + br.Bottom) / 2) > 6 || br.Left < lr.Right)
                                hdr.Add(L.Codes[i] + "@" + w + " " + line[0] + " " + lr + " / " + line[k] + " " + br);
                        }
                    }
                    // hdrHeights records where the journey panel starts, showing how tall the
                    // header grew; only the en and fr entries go into the message.
                    hdrHeights.Add(L.Codes[i] + "@" + w + " " + In(m, (Control)get("lcJourney")).Top);
                }
            }
            m.Size = new Size(1180, 760);
            Pump();
            Ok(hdr.Count == 0, "screen: Landed cost header - every label on the line of its boxes at 1024, 1100 and 1180 px, 5 languages (header height: "
                + string.Join(", ", hdrHeights.Where(x => x.StartsWith("en") || x.StartsWith("fr")).ToArray()) + ")"
                + (hdr.Count > 0 ? ": " + string.Join(" | ", hdr.ToArray()) : ""));

            Shipment journeyTest = new Shipment { Name = "Demo container", Status = "draft", Supplier = "Demo supplier",
                Incoterm = "FOB", NamedPlace = "Shanghai" };
            // journeyTest is handed to ShotTrackingDemo, and its Id is used later to open it from
            // Container tracking and to match the current shipment.
            call("ShotTrackingDemo", new object[] { journeyTest });
            ListView trl = (ListView)get("trList");
            CheckBox trBar = (CheckBox)get("trShowDone");
            List<string> bigger = new List<string>();
            List<string> wider = new List<string>();
            Func<string, int> noMove = null;
            foreach (Size sz in new Size[] {new Size(1180, 760), new Size(1024, 740),
                    new Size(1024, 768), new Size(1024, 740)}) {
                for (int i = 0; i < 5; i++) {
                    // 1024 x 740 appears twice in the sizes. On the second pass stepwise is true,
                    // because wider already holds an entry for that language and size. The window
                    // is then laid out at 1180 first and shrunk, so columns that stay wide after a
                    // resize are caught.
                    bool stepwise = sz.Width == 1024
                        && wider.Count(x => x.StartsWith(L.Codes[i] + "@" + sz.Width + "x" + sz.Height)) > 0;
                    L.Cur = i;
                    call("ApplyLanguage", new object[0]);
                    ((TabControl)get("mainTabs")).SelectedTab = (TabPage)get("pgTransit");
                    trBar.Checked = true;
                    if (stepwise) {
                        m.Size = new Size(1180, 760);
                        call("RefreshTransit", new object[0]);
                        Pump();
                        m.Size = sz;
                        Pump();
                    } else {
                        m.Size = sz;
                        call("RefreshTransit", new object[0]);
                        Pump();
                    }
                    // box adds columns 0 to 7 and all adds every column. box must fit the client
                    // width at every size; all must fit only at width 1024.
                    int box = 0, all = 0;
                    for (int c = 0; c < trl.Columns.Count; c++) {
                        if (c <= 7) box += trl.Columns[c].Width;
                        all += trl.Columns[c].Width;
                    }
                    string buf = L.Codes[i] + "@" + sz.Width + "x" + sz.Height + (stepwise ? " (resized from 1180)" : "");
                    if (trl.Items.Count < 4) bigger.Add(buf + " only " + trl.Items.Count + " rows");
                    // noMove measures one text without padding in near-unbounded room, giving the
                    // width of the whole text. It is built once, on the first pass, and reused.
                    if (noMove == null) noMove = (s) => TextRenderer.MeasureText(s, trl.Font,
                        new Size(100000, 100000), TextFormatFlags.NoPadding).Width;
                    foreach (ListViewItem row in trl.Items) {
                        string statNow = row.SubItems[5].Text;
                        string refNow = ((Shipment)row.Tag).Id + " ...";
                        string dayNow = row.SubItems[8].Text;
                        // Below width 1180, the status is judged up to its bracketed part, plus "
                        // ...": a status "Loaded  (note)" is measured as "Loaded ...". A status
                        // with no "  (", or one starting with it, is measured whole.
                        int dateNow = statNow.LastIndexOf("  (", StringComparison.Ordinal);
                        string viz = sz.Width == 1180 || dateNow <= 0 ? statNow
                            : statNow.Substring(0, dateNow) + " ...";
                        if (statNow != "" && noMove(viz) > trl.Columns[5].Width)
                            bigger.Add(buf + " '" + viz + "' needs " + noMove(viz) + " has " + trl.Columns[5].Width);
                        // Whatever part is shown, the full status must appear in the row's
                        // tooltip.
                        if (statNow != "" && row.ToolTipText.IndexOf(statNow, StringComparison.Ordinal) < 0)
                            bigger.Add(buf + " status not in the row's tooltip");
                        if (noMove(refNow) > trl.Columns[0].Width)
                            bigger.Add(buf + " shipment number cut ('" + refNow + "' needs "
                                + noMove(refNow) + " has " + trl.Columns[0].Width + ")");
                        string bl = row.SubItems[2].Text;
                        // Only B/L values of up to 12 characters must show whole; longer ones are
                        // not checked.
                        if (bl.Length <= 12 && noMove(bl) > trl.Columns[2].Width)
                            bigger.Add(buf + " B/L '" + bl + "' cut (needs " + noMove(bl) + " has "
                                + trl.Columns[2].Width + ")");
                        // The first 10 characters of the update plus " ..." must fit column 8 at
                        // every size, and at 1180 the whole update must fit.
                        if (dayNow.Length >= 10 && noMove(dayNow.Substring(0, 10) + " ...") > trl.Columns[8].Width)
                            bigger.Add(buf + " day of the update cut (" + trl.Columns[8].Width + ")");
                        if (sz.Width == 1180 && dayNow != "" && noMove(dayNow) > trl.Columns[8].Width)
                            bigger.Add(buf + " update '" + dayNow + "' cut at 1180 (needs "
                                + noMove(dayNow) + " has " + trl.Columns[8].Width + ")");
                    }
                    if (box > trl.ClientSize.Width) bigger.Add(buf + " free time ends at " + box + " of " + trl.ClientSize.Width);
                    // The list's window style is read and bit 0x00100000 tested. At width 1024,
                    // either that bit or columns wider than the client fail the case.
                    bool bar = (GetWindowLong(trl.Handle, -16) & 0x00100000) != 0;
                    if (sz.Width == 1024 && (all > trl.ClientSize.Width || bar))
                        bigger.Add(buf + " sideways bar: columns " + all + " in " + trl.ClientSize.Width);
                    wider.Add(buf + " [" + string.Join(",", trl.Columns.Cast<ColumnHeader>().Select(c => c.Width.ToString()).ToArray()) + "] = " + all + "/" + trl.ClientSize.Width);
                }
            }
            trBar.Checked = false;
            m.Size = new Size(1180, 760);
            L.Cur = 0;
            call("ApplyLanguage", new object[0]);
            Pump();
            Ok(bigger.Count == 0,
                "screen: Container tracking - the last status and the update whole at 1180 x 760, "
                + "its step and date whole at 1024 x 740 and 1024 x 768 (the whole in the row's tooltip), "
                + "the free time in sight, no sideways bar at 1024 (also after a resize from 1180), "
                + "shipment numbers, 12-character B/L and update days whole, 5 languages (" +
                string.Join("; ", wider.ToArray()) + ")" +
                (bigger.Count > 0 ? ": " + string.Join(" | ", bigger.ToArray()) : ""));

            TabControl lcT = (TabControl)get("lcTabs");
            TabPage lcLan = (TabPage)get("pgLanded"), lcTra = (TabPage)get("lcTabTrack");
            L.Cur = 0;
            call("ApplyLanguage", new object[0]);
            m.Size = new Size(1180, 760);
            mt.SelectedTab = (TabPage)get("pgTransit");
            call("RefreshTransit", new object[0]);
            Pump();
            m.ShotFile = "";
            // heldAt[0] receives whether TabHold held the main tabs when Selected fired. The
            // handler is removed in finally even if OpenFromTransit throws.
            bool[] heldAt = new bool[1];
            TabControlEventHandler onSwitch = delegate { heldAt[0] = TabHold.Holding(mt); };
            mt.Selected += onSwitch;
            try {
                call("OpenFromTransit", new object[] { journeyTest.Id });
            } finally {
                mt.Selected -= onSwitch;
            }
            // doc is read straight after the call and before Pump, while the switch may still be
            // held; after Pump the hold must be gone.
            bool doc = TabHold.Holding(mt);
            Pump();
            m.ShotFile = null;
            Shipment dpi = (Shipment)get("lcCur");
            IntPtr dst = GetFocus();
            bool due = (GetWindowLong(mt.Handle, -20) & 0x02000000) != 0;
            // priorEta requires several things. The switch must be held at the Selected event and
            // right after the call. Landed cost must show with its tracking sub-tab, and the
            // current shipment must be journeyTest. After Pump, the hold and picture must be gone,
            // the tabs visible and the extended-style bit clear. Focus must be nowhere or in a
            // visible window.
            bool priorEta = heldAt[0] && doc && mt.SelectedTab == lcLan && lcT.SelectedTab == lcTra
                && dpi != null && dpi.Id == journeyTest.Id
                && !TabHold.Holding(mt) && IsWindowVisible(mt.Handle)
                && !TabHold.CoverShown && !due && (dst == IntPtr.Zero || IsWindowVisible(dst));
            Ok(priorEta,
                "screen: a shipment opened from Container tracking is a held switch, released after: held at the switch "
                + heldAt[0] + ", on " + mt.SelectedTab.Text + " > " + lcT.SelectedTab.Text
                + ", shipment " + (dpi == null ? "none" : dpi.Id) + ", still held " + TabHold.Holding(mt)
                + ", picture " + TabHold.CoverShown + ", composited " + due);

            Label etaLab = (Label)get("tkEtaLabel");
            List<string> etaTight = new List<string>(), etaOut = new List<string>();
            // The ETA of the opened shipment is cut to at most its first 10 characters, which the
            // label must contain. An empty result fails every case.
            string etaDate = TrackCalc.Eta(dpi.Tracking);
            etaDate = etaDate.Substring(0, Math.Min(10, etaDate.Length));
            foreach (Size sz in new Size[] { new Size(1024, 740), new Size(1024, 768), new Size(1180, 760) }) {
                for (int i = 0; i < 5; i++) {
                    L.Cur = i;
                    call("ApplyLanguage", new object[0]);
                    m.Size = sz;
                    mt.SelectedTab = lcLan;
                    lcT.SelectedTab = lcTra;
                    Pump();
                    // wid is the text width plus the label's horizontal padding; text 180 wide
                    // with 4 pixels each side needs 188.
                    int wid = TextRenderer.MeasureText(etaLab.Text, etaLab.Font).Width + etaLab.Padding.Horizontal;
                    string buf = L.Codes[i] + "@" + sz.Width + "x" + sz.Height;
                    if (etaDate == "" || etaLab.Text.IndexOf(etaDate, StringComparison.Ordinal) < 0 || wid > etaLab.Width)
                        etaTight.Add(buf + " '" + etaLab.Text + "' needs " + wid + " has " + etaLab.Width);
                    etaOut.Add(buf + " '" + etaLab.Text + "'");
                }
            }
            L.Cur = 0;
            call("ApplyLanguage", new object[0]);
            m.Size = new Size(1180, 760);
            Pump();
            Ok(etaTight.Count == 0, "screen: Containers & tracking - the ETA of the top row whole at 1024 x 740, 1024 x 768 and 1180 x 760, 5 languages (" +
                string.Join("; ", etaOut.Where(x => x.Contains("@1024x740")).ToArray()) + ")" +
                (etaTight.Count > 0 ? ": " + string.Join(" | ", etaTight.ToArray()) : ""));

            // The bold check runs at language index 4.
            L.Cur = 4;
            call("ApplyLanguage", new object[0]);
            mt.SelectedTab = (TabPage)get("pgTransit");
            call("RefreshTransit", new object[0]);
            if (trl.Items.Count > 0) trl.Items[0].Selected = true;
            Pump();
            List<string> runBad = new List<string>();
            bool allBold = true;
            List<int> inks = new List<int>();
            foreach (string bn in new string[] { "trTrack", "tkTrackB" }) {
                Button ok = (Button)get(bn);
                Font keepF = ok.Font;
                bool keepE = ok.Enabled;
                if (bn == "tkTrackB") {
                    mt.SelectedTab = (TabPage)get("pgLanded");
                    ((TabControl)get("lcTabs")).SelectedTab = (TabPage)get("lcTabTrack");
                }
                // Each button is enabled while it is measured, since its ink is compared between
                // two drawings; the font and enabled state are restored after.
                ok.Enabled = true;
                Pump();
                int wide = Ink(ok);
                inks.Add(wide);
                ok.Font = new Font(keepF.FontFamily, keepF.Size, FontStyle.Regular);
                Pump();
                int plain = Ink(ok);
                ok.Font = keepF;
                ok.Enabled = keepE;
                Pump();
                // A button passes when its font is bold and it draws more than 12 percent more ink
                // than with a regular font of the same family and size. A regular ink of 500 needs
                // more than 560.
                bool pl = keepF.Bold && plain > 0 && wide > plain * 1.12;
                allBold &= pl;
                runBad.Add(bn + " '" + ok.Text + "' " + keepF.Name + (keepF.Bold ? " bold" : "") + ": ink " + wide
                    + " against " + plain + " regular" + (pl ? "" : " NOT BOLD"));
            }
            // The two Track buttons must draw about the same ink, within one twentieth of the
            // second. 960 and 1000 differ by 40, under 50, and pass.
            bool alike = inks.Count == 2 && Math.Abs(inks[0] - inks[1]) <= inks[1] / 20;
            L.Cur = 0;
            call("ApplyLanguage", new object[0]);
            mt.SelectedTab = (TabPage)get("pgTransit");
            Pump();
            Ok(allBold && alike,
                "screen: Chinese - 'Track' of Container tracking drawn bold, as bold as 'Track' of the sub-tab (" +
                string.Join("; ", runBad.ToArray()) + ")");

            mt.SelectedTab = (TabPage)get("pgRep");
            // rTiles is read as an array of labels whose shared parent is the row they must fit
            // in.
            Label[] tiles = (Label[])get("rTiles");
            List<string> repBad = new List<string>(), repSum = new List<string>();
            foreach (Size sz in new Size[] { new Size(1024, 740), new Size(1024, 768), new Size(1180, 760), new Size(800, 600) })
                for (int i = 0; i < 5; i++) {
                    L.Cur = i;
                    call("ApplyLanguage", new object[0]);
                    m.Size = sz;
                    call("RefreshReports", new object[0]);
                    Pump();
                    Control row = tiles[0].Parent;
                    string buf = L.Codes[i] + "@" + sz.Width + "x" + sz.Height;
                    foreach (Label t in tiles) {
                        if (!t.Visible || t.Left < 0 || t.Top < 0 || t.Right > row.ClientSize.Width || t.Bottom > row.ClientSize.Height)
                            repBad.Add(buf + " tile '" + t.Text.Replace("\r\n", " / ") + "' out of sight " + t.Bounds + " in " + row.ClientSize);
                        // A tile also fails when its measured text is wider than the tile.
                        if (TextRenderer.MeasureText(t.Text, t.Font).Width > t.Width)
                            repBad.Add(buf + " tile '" + t.Text.Replace("\r\n", " / ") + "' cut (" + t.Width + ")");
                    }
                    // From width 1024, which covers every size here except 800 x 600, all tiles
                    // must share one Top. At 800 x 600 they may wrap.
                    if (sz.Width >= 1024 && tiles.Select(t => t.Top).Distinct().Count() != 1)
                        repBad.Add(buf + " tiles on several rows");
                    if (i == 0 || i == 4) repSum.Add(buf + " " + tiles[0].Width + " x "
                        + tiles.Select(t => t.Top).Distinct().Count() + " row(s)");
                }
            L.Cur = 0;
            call("ApplyLanguage", new object[0]);
            m.Size = new Size(1180, 760);
            Pump();
            Ok(repBad.Count == 0, "screen: Reports - the five figures in sight and whole at 1024 x 740, "
                + "1024 x 768 and 1180 x 760 (one row) and 800 x 600, 5 languages (" +
                string.Join(", ", repSum.ToArray()) + ")" +
                (repBad.Count > 0 ? ": " + string.Join(" | ", repBad.ToArray()) : ""));

            mt.SelectedTab = (TabPage)get("pgFinder");
            TabControl key = (TabControl)get("tabs");
            key.SelectedIndex = 1;
            Pump();
            ListView kgMach = (ListView)get("machParts");
            FlowLayoutPanel prow = (FlowLayoutPanel)get("plateRow");
            Label kgSetTitle = (Label)get("lblPlate");
            Button kitButton = (Button)get("shopBtn");
            ToolTip tip = (ToolTip)get("lcTip");
            // Twelve placeholder rows give the results list a first item whose rectangle supplies
            // the row height; they are cleared after the loop.
            for (int len = 0; len < 12; len++)
                kgMach.Items.Add(new ListViewItem(new string[] { "", "1234567", "TEST", "", "0", "" }) { Tag = 0 });
            List<string> sprBad = new List<string>(), sprSum = new List<string>();
            Func<string, Font, int> sfx = (s, f) => TextRenderer.MeasureText(s, f,
                Size.Empty, TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
            foreach (Size sz in new Size[] { new Size(1024, 740), new Size(1024, 768), new Size(1180, 760) })
                for (int i = 0; i < 5; i++) {
                    int lineTop;
                    bool wrapped;
                    L.Cur = i;
                    call("ApplyLanguage", new object[0]);
                    m.Size = sz;
                    Pump();
                    // PlaceSplitter runs after the resize, and measuring waits for a second Pump.
                    call("PlaceSplitter", new object[0]);
                    Pump();
                    string buf = L.Codes[i] + "@" + sz.Width + "x" + sz.Height;
                    List<Control> mem = prow.Controls.Cast<Control>().ToList();
                    lineTop = mem.Min(c => c.Top);
                    // The row fails when its controls do not all share the top of the highest one,
                    // or when it is taller than twice the ESN box.
                    if (mem.Any(c => c.Top != lineTop) || prow.Height > 2 * ((Control)get("esnBox")).Height)
                        sprBad.Add(buf + " row on two lines (" + prow.Height + ")");
                    if (mem.Any(c => c.Right > prow.ClientSize.Width))
                        sprBad.Add(buf + " cut on the right");
                    // short_ is true when the label shows plateLabel, reported as a whole label.
                    // Otherwise the label must show plateLabelShort, and at 1180 the plateLabel
                    // text is required.
                    bool short_ = kgSetTitle.Text == L.T("plateLabel");
                    if (!short_ && kgSetTitle.Text != L.T("plateLabelShort"))
                        sprBad.Add(buf + " label '" + kgSetTitle.Text + "'");
                    if (sz.Width == 1180 && !short_)
                        sprBad.Add(buf + " short label at 1180");
                    // wrapped is true when the tooltip does not match the label: it must be empty
                    // with plateLabel, and carry plateLabel with the short text.
                    wrapped = tip.GetToolTip(kgSetTitle) != (short_ ? "" : L.T("plateLabel"));
                    if (wrapped)
                        sprBad.Add(buf + " tooltip '" + tip.GetToolTip(kgSetTitle) + "'");
                    foreach (string[] memBox in new string[][] {
                            new string[] { "esnBox", "37210353" },
                            new string[] { "cplBox", "2559" },
                            new string[] { "soBox", "SO10738" } }) {
                        TextBox mBox = (TextBox)get(memBox[0]);
                        // Each box must show its sample value whole with 4 pixels to spare.
                        if (sfx(memBox[1], mBox.Font) + 4 > mBox.ClientSize.Width)
                            sprBad.Add(buf + " " + memBox[0] + " too narrow for " + memBox[1]);
                    }
                    if (TextRenderer.MeasureText(kitButton.Text, kitButton.Font).Width + 8 > kitButton.ClientSize.Width)
                        sprBad.Add(buf + " shop button cut");
                    // rows is how many whole rows fit below the first row's top. A client 300
                    // high, with the first row at 25 and rows 17 high, gives (300 - 25) / 17 = 16.
                    // At height 740 the list needs 6 rows, or 4 at index 4.
                    Rectangle r0 = kgMach.GetItemRect(0);
                    int rows = (kgMach.ClientSize.Height - r0.Top) / r0.Height;
                    if (sz.Height == 740 && rows < (i == 4 ? 4 : 6))
                        sprBad.Add(buf + " only " + rows + " rows of results");
                    sprSum.Add(buf + " " + (short_ ? "whole" : "short") + " label, " + rows + " rows");
                }
            kgMach.Items.Clear();
            m.Size = new Size(1180, 760);
            L.Cur = 0;
            call("ApplyLanguage", new object[0]);
            key.SelectedIndex = 0;
            Pump();
            Ok(sprBad.Count == 0, "screen: Machine tab - the dataplate row on one line, boxes and button whole, results rows (" +
                string.Join(", ", sprSum.ToArray()) + ")" +
                (sprBad.Count > 0 ? ": " + string.Join(" | ", sprBad.ToArray()) : ""));

            TabControl rTabs = (TabControl)get("mainTabs");
            TabPage rPage = (TabPage)get("pgRep");
            ListView rList = (ListView)get("rSales");
            rTabs.SelectedTab = rPage;
            Pump();
            rTabs.SelectedTab = (TabPage)get("pgLanded");
            Pump();
            List<string> flows = new List<string>();
            // composed is read once. up compares CoverShown with it, so where Composed is false
            // the picture must not show during a hold.
            bool composed = TabHold.Composed();
            // Three rounds switch from Landed cost to Reports under a hold. During the hold, the
            // picture must match composed and the tabs must be hidden. Right after Release, the
            // composited bit must be clear, the Reports list must have no update region and the
            // tabs must be visible. After Pump, the picture must be gone.
            for (int n = 0; n < 3; n++) {
                TabHold.Hold(rTabs);
                bool up = TabHold.CoverShown == composed;
                bool hidden = !IsWindowVisible(rTabs.Handle);
                rTabs.SelectedTab = rPage;
                TabHold.Release(rTabs);
                bool ex = (GetWindowLong(rTabs.Handle, -20) & 0x02000000) != 0;
                bool pend = GetUpdateRect(rList.Handle, IntPtr.Zero, false);
                bool shown = IsWindowVisible(rTabs.Handle);
                Pump();
                flows.Add(!up || !hidden || ex || pend || !shown || TabHold.CoverShown
                    ? "picture up " + up + " drawing held " + hidden + " composited " + ex
                        + " paint pending " + pend + " visible " + shown + " picture left " + TabHold.CoverShown
                    : "ok");
                Pump();
                rTabs.SelectedTab = (TabPage)get("pgLanded");
                Pump();
            }
            Ok(flows.All(x => x == "ok"),
                "screen: a held tab switch (Landed cost -> Reports) is drawn under a picture of the window"
                + (composed ? "" : " (no desktop composition here: none)")
                + ", the ordinary way: no composited style, nothing left to paint in the Reports list, "
                + "the tabs visible, the picture gone (" + string.Join(", ", flows.ToArray()) + ")");

            List<string> late = new List<string>();
            for (int n = 0; n < 3; n++) {
                // Each round adds a page holding a new HoldTabs with five sub-pages. Selecting
                // that page during the hold must create the inner control's handle before Release.
                HoldTabs own = new HoldTabs { Dock = DockStyle.Fill };
                for (int sub = 0; sub < 5; sub++)
                    own.TabPages.Add(new TabPage("sub" + sub));
                TabPage probe = new TabPage("probe" + n);
                probe.Controls.Add(own);
                rTabs.TabPages.Add(probe);
                TabHold.Hold(rTabs);
                rTabs.SelectedTab = probe;
                bool made = own.IsHandleCreated;
                TabHold.Release(rTabs);
                bool coverKept = TabHold.CoverShown;
                Pump();
                // With composition, the picture must outlast Release, then vanish after Pump with
                // no windows left to draw and no relayout waiting. Without composition it must not
                // show at all. In both cases the inner tabs must have nothing left to paint.
                bool ok = made && coverKept == composed && !TabHold.CoverShown
                    && (!composed || (TabHold.LastOffPending == 0 && !TabHold.LastOffReLayoutPending))
                    && !GetUpdateRect(own.Handle, IntPtr.Zero, false);
                late.Add(!ok ? "made during the hold " + made + ", picture kept past the release " + coverKept
                    + ", picture left " + TabHold.CoverShown + ", turns waited " + TabHold.LastOffWaits
                    + ", windows left to draw " + TabHold.LastOffPending + ", relayout still waiting "
                    + TabHold.LastOffReLayoutPending : "ok");
                rTabs.SelectedTab = (TabPage)get("pgLanded");
                Pump();
                // The probe page is removed and disposed each round, bringing the main tabs back
                // to their former pages.
                rTabs.TabPages.Remove(probe);
                probe.Dispose();
            }
            Ok(late.All(x => x == "ok"), "screen: a held switch to a page whose own tabs are made then "
                + "(as Reports at the first visit): the picture stays past the release and goes once "
                + "those tabs laid themselves out and every window is drawn (" + string.Join(" | ", late.ToArray()) + ")");

            TabControl lcs = (TabControl)get("lcTabs");
            rTabs.SelectedTab = (TabPage)get("pgLanded");
            lcs.SelectedTab = (TabPage)get("lcTabExp");
            Pump();
            string pod;
            // Focus can only be checked while this form is the active window; otherwise the check
            // passes with a note saying so.
            if (GetActiveWindow() == m.Handle) {
                List<string> favs = new List<string>();
                foreach (string sub in new string[] { "lcTabLines", "lcTabTax", "lcTabExp" }) {
                    TabHold.Hold(lcs);
                    lcs.SelectedTab = (TabPage)get(sub);
                    // Focus is dropped to nothing during the hold. After Release and Pump it must
                    // be in a visible window that is the sub-tab control or one of its children.
                    SetFocus(IntPtr.Zero);
                    bool lost = GetFocus() == IntPtr.Zero;
                    TabHold.Release(lcs);
                    Pump();
                    IntPtr got = GetFocus();
                    Control to = Control.FromChildHandle(got);
                    favs.Add(!lost || got == IntPtr.Zero || !IsWindowVisible(got)
                            || to == null || (to != lcs && !lcs.Contains(to))
                        ? sub + ": lost " + lost + ", focus after " + (to == null ? "none" : to.Name + "/" + to.GetType().Name)
                        : "ok");
                }
                pod = string.Join(" | ", favs.ToArray());
            } else {
                pod = "ok (this window is not the active one: not checked)";
            }
            Ok(pod.Split('|').All(x => x.Trim().StartsWith("ok")),
                "screen: a keyboard focus lost during a held sub-tab switch comes back at the release, in the new page or on the tab heads ("
                + pod + ")");

            List<string> keyOut = new List<string>();
            // OnKeyDown is not public, so it is fetched by reflection and invoked directly on each
            // tab control with the key combination.
            MethodInfo fKey = typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic);
            TabControl fRaw = (TabControl)get("lcTabs"), fFnd = (TabControl)get("tabs"), fRep = (TabControl)get("rTabs");
            // Four controls times five keys gives 20 outcomes, the count the check demands.
            foreach (TabControl fT in new TabControl[] { rTabs, fRaw, fFnd, fRep }) {
                rTabs.SelectedTab = (TabPage)get(fT == fFnd ? "pgFinder" : fT == fRep ? "pgRep" : "pgLanded");
                fRaw.SelectedIndex = 0;
                if (fT != rTabs) fT.SelectedIndex = 0;
                Pump();
                foreach (Keys fOf in new Keys[] { Keys.Control | Keys.Tab, Keys.Control | Keys.Shift | Keys.Tab,
                        Keys.Control | Keys.Next, Keys.Control | Keys.Prior, Keys.Tab }) {
                    int fAt = fT.SelectedIndex, fN = fT.TabCount;
                    // fWant is where the key should land. Tab stays; Ctrl+Tab and Ctrl+PageDown
                    // move forward with wrap; the other two move back. From 4 of 5, forward gives
                    // 0; from 0, back gives (0 + 5 - 1) % 5 = 4.
                    int fWant = fOf == Keys.Tab ? fAt
                        : fOf == (Keys.Control | Keys.Tab) || fOf == (Keys.Control | Keys.Next)
                        ? (fAt + 1) % fN : (fAt + fN - 1) % fN;
                    bool[] fHeld = { false };
                    TabControlEventHandler fSwap = delegate { fHeld[0] = TabHold.Holding(fT); };
                    fT.Selected += fSwap;
                    try {
                        fKey.Invoke(fT, new object[] { new KeyEventArgs(fOf) });
                    } finally {
                        fT.Selected -= fSwap;
                    }
                    bool fWas = TabHold.Holding(fT);
                    Pump();
                    // A switching key must be held at the Selected event, and a plain Tab must
                    // leave no hold right after the call. After Pump there must be no hold, no
                    // picture and a visible control, and any focused window must be visible.
                    bool fOk = fT.SelectedIndex == fWant && (fOf == Keys.Tab ? !fWas : fHeld[0])
                        && !TabHold.Holding(fT) && IsWindowVisible(fT.Handle) && !TabHold.CoverShown;
                    IntPtr fStuck = GetFocus();
                    if (fStuck != IntPtr.Zero && !IsWindowVisible(fStuck)) fOk = false;
                    keyOut.Add(!fOk ? fT.Name + " " + fOf + ": " + fAt + "->" + fT.SelectedIndex
                        + " (want " + fWant + "), held at the switch " + fHeld[0]
                        + ", still held " + TabHold.Holding(fT) + ", picture " + TabHold.CoverShown : "ok");
                }
            }
            rTabs.SelectedTab = (TabPage)get("pgLanded");
            fRaw.SelectedIndex = 0;
            Pump();
            fFnd.SelectedIndex = 0;
            fRep.SelectedIndex = 0;
            Pump();
            Ok(keyOut.All(x => x == "ok") && keyOut.Count == 20, "screen: Ctrl+Tab, Ctrl+Shift+Tab, Ctrl+PageDown, Ctrl+PageUp held from the key "
                + "on the main tabs, the Landed cost sub-tabs, Part / Machine / Parts list and the reports, "
                + "released after; a plain Tab holds nothing ("
                + string.Join(", ", keyOut.Distinct().ToArray()) + ")");

            List<Control> lists = new List<Control>();
            Action<Control> walk = null;
            // walk is declared first and assigned afterwards so the lambda can call itself on
            // every child, collecting each ListView and DataGridView under the form.
            walk = (Control c) => {
                if (c is ListView || c is DataGridView) lists.Add(c);
                foreach (Control child in c.Controls) walk(child);
            };
            walk(m);
            // DoubleBuffered is not public, so it is read through reflection. A list with an empty
            // Name also fails and is reported by type and parent text. At least 12 ListViews must
            // be found.
            PropertyInfo dbProp = typeof(Control).GetProperty("DoubleBuffered", BindingFlags.Instance | BindingFlags.NonPublic);
            List<string> unbuffered = lists.Where(c => c.Name == "" || dbProp.GetValue(c, null).Equals(false))
                .Select(c => c.Name != "" ? c.Name : c.GetType().Name + " in " + (c.Parent == null ? "" : c.Parent.Text)).ToList();
            Ok(unbuffered.Count == 0 && lists.Count(c => c is ListView) >= 12, "screen: every list (" + lists.Count(c => c is ListView) + ") and grid of the main window is drawn through a buffer"
                + (unbuffered.Count > 0 ? ": not " + string.Join(", ", unbuffered.ToArray()) : ""));
            } catch (Exception error) {
                // Any exception turns the remaining checks into one failure; its inner exception
                // is reported when there is one.
                Ok(false, "screen layout: " + (error.InnerException ?? error));
            } finally { L.Cur = lang; m.ShotFile = null; m.Size = sized; try { call("ApplyLanguage", new object[0]); } catch (Exception) {} }
        }
    }
}
