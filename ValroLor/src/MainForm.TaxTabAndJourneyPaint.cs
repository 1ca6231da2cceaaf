/*
 * Builds the landed-cost tax tab's controls and paints the eight-box journey strip, with per-stage
 * expense bars, totals and a risk marker. BuildTaxTab lays out three bars of labels, boxes,
 * checkboxes and buttons, and routes every input change to HeaderChanged. Helpers format money,
 * quantities and rates in L.DisplayCulture. They also read rates back and fill the origin and
 * destination combos from a per-language cached list of "CODE  name" items. JourneyPaint first
 * measures the risk font to set lcBoxTop, which StageRects and StageAt then read. It also records
 * the risk marker's hit areas in lcRiskTop and lcRiskPole for RiskHover.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace ValroLor
{
    // Landed-cost tab: tax settings, the country lists and the journey strip.
    public partial class MainForm : Form
    {
        /// <summary>
        /// Builds the controls into fields, so it must run before anything reads those fields;
        /// nothing is refigured here, because the change handlers are attached only after every
        /// control exists.
        /// </summary>
        void BuildTaxTab()
        {
            // A single full-width column stacks the three bars vertically, and AutoSize lets the
            // top dock shrink to their height.
            var bars = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 1 };
            bars.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            FlowLayoutPanel Fill()
            {
                var p = LcBar(); p.Dock = DockStyle.Fill; bars.Controls.Add(p); return p;
            }
            Label LineLabel(FlowLayoutPanel p)
            {
                var l = new Label { AutoSize = true, Margin = new Padding(6, 7, 2, 0) };
                p.Controls.Add(l);
                return l;
            }
            TextBox Box(FlowLayoutPanel p, int w)
            {
                var t = new TextBox { Width = w, Margin = new Padding(0, 3, 6, 0) };
                p.Controls.Add(t);
                return t;
            }
            CheckBox Check(FlowLayoutPanel p, bool on)
            {
                var cb = new CheckBox { AutoSize = true, Checked = on,
                    Margin = new Padding(8, 6, 2, 0) };
                p.Controls.Add(cb);
                return cb;
            }
            // Three bars: who gets how much, the evidence, and the tools that act on both.
            var bar1 = Fill(); var bar2 = Fill(); var bar3 = Fill();
            // Resale and VAT registration start checked, while proof, seller registration and DDP
            // VAT start unchecked.
            lcLPref = LineLabel(bar1);
            lcPrefOrigin = Box(bar1, 70);
            lcProof = Check(bar1, false);
            lcResale = Check(bar1, true);
            lcVatReg = Check(bar1, true);
            lcSellerReg = Check(bar1, false);
            lcDdpVat = Check(bar1, false);
            lcLFiles = LineLabel(bar2);
            lcFiles = Box(bar2, 40);
            lcLCustRate = LineLabel(bar2);
            lcCustRate = Box(bar2, 90);
            // The profile editor button sits on the third bar, while the customs-rate and actuals
            // buttons go on the second.
            lcProfileEditor = LcBtn(bar3);
            lcProfileEditor.Name = "landed-tax-profiles";
            lcProfileEditor.Click += (_, __) => EditTaxSchedule();
            lcCustRatesB = LcBtn(bar2);
            lcActualsB = LcBtn(bar2);
            lcCustOk = Check(bar2, false);
            lcProfOk = Check(bar2, false);
            lcTaxNote = new Label
                { AutoSize = true, Margin = new Padding(8, 4, 2, 2), ForeColor = Color.DimGray };
            bar3.Controls.Add(lcTaxNote);
            lcTax = new SmoothList
            {
                Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, GridLines = true
            };
            // Eight columns with fixed pixel widths and empty header text.
            foreach (int w in new[] { 110, 200, 110, 110, 90, 110, 110, 80 })
                lcTax.Columns.Add("", w);
            // The list is added before the bars so the top-docked bars take their height first and
            // the filling list gets the rest; in the reverse order the list would lie under the
            // bars.
            lcTabTax.Controls.Add(lcTax);
            lcTabTax.Controls.Add(bars);
            // Any input change refigures.
            foreach (var c in new[] { lcProof, lcResale, lcVatReg, lcSellerReg,
                lcDdpVat, lcCustOk, lcProfOk })
                c.CheckedChanged += (_, __) => HeaderChanged();
            // Text boxes refigure on Leave rather than on each keystroke, so a half-typed number
            // is never refigured.
            foreach (var t in new[] { lcPrefOrigin, lcFiles, lcCustRate })
                t.Leave += (_, __) => HeaderChanged();
            lcCustRatesB.Click += (_, __) => EditCustomsRates();
            lcActualsB.Click += (_, __) => EditDeclaredAmounts();
        }

        /// <summary>
        /// Always two decimals with grouping, for example 1234.5 becomes "1,234.50" in a culture
        /// using ',' for groups.
        /// </summary>
        static string LandedMoney(decimal value) =>
            value.ToString("#,##0.00", L.DisplayCulture);

        // Declared quantities are not money: up to two places, without padding a whole count.
        static string LandedQuantity(decimal value) =>
            value.ToString("#,##0.##", L.DisplayCulture);

        // What the user reads back from a customs table: money to two places, unless the exact figure has more;
        // then four places.
        static string AmountText(decimal v) => Math.Round(v, 2) == v
            ? v.ToString("#,##0.00", L.DisplayCulture)
            : v.ToString("#,##0.0000", L.DisplayCulture);

        // A rate as the user reads it, in their separators, at most four places.
        static string Plain(decimal v)
        {
            // "0.####" drops trailing zeros and rounds to at most four places.
            string s = v.ToString("0.####", L.DisplayCulture);
            // The separator is looked up ordinally, in the display culture's own form, which may
            // be longer than one character.
            int dot = s.IndexOf(L.DisplayCulture.NumberFormat.NumberDecimalSeparator, StringComparison.Ordinal);
            // Exactly three shown decimals are padded to four: 0.125 gives "0.1250", while 0.12
            // stays "0.12" and 2 stays "2".
            return dot >= 0 && s.Length - dot - L.DisplayCulture.NumberFormat.NumberDecimalSeparator.Length == 3
                ? v.ToString("0.0000", L.DisplayCulture) : s;
        }
        // The full rate, without rounding.
        static string RateText(decimal v) => v.ToString("0.############################", L.DisplayCulture);

        // Spaces are dropped; a single '.' or ',' is read as the decimal separator. Anything else goes to ParseDec.
        static decimal ParseRate(string s)
        {
            // Null becomes empty, and inner spaces such as group gaps are removed before any
            // parse.
            string compact = (s ?? "").Trim().Replace(" ", "");
            // With exactly one '.' or ',', that mark is taken as the decimal point, so "1,5" and
            // "1.5" both give 1.5, and "1,234" gives 1.234 rather than 1234; no sign is allowed on
            // this path, so "-1,5" falls through.
            if (compact.Count(ch => ch == '.' || ch == ',') == 1 &&
                decimal.TryParse(compact.Replace(',', '.'), NumberStyles.AllowDecimalPoint, LIC, out decimal exact))
                return exact;
            // Input with no separator, several separators or a sign is handed to ParseDec.
            return ParseDec(compact);
        }

        // Every ISO 3166-1 alpha-2 code known to the runtime or to TaxProfiles.CountryCodes(), with the
        // country's name in the current language, code-sorted and cached per language.
        static List<string> CountryItems()
        {
            // The list is built once per language and reused until L.Cur changes.
            if (lcCountryItems.TryGetValue(L.Cur, out var hit))
                return hit;
            // Ordinal ordering keeps the items in plain code order.
            var byCode = new SortedDictionary<string, string>(StringComparer.Ordinal);
            // Cultures whose names RegionInfo rejects are skipped by the empty catch; for each
            // code, the first culture's English name wins.
            foreach (CultureInfo c in CultureInfo.GetCultures(CultureTypes.SpecificCultures))
            {
                try
                {
                    var r = new RegionInfo(c.Name);
                    string code = r.TwoLetterISORegionName;
                    // Only two-character codes that begin with a letter are kept.
                    if (code.Length == 2 && char.IsLetter(code[0]) && !byCode.ContainsKey(code))
                        byCode[code] = r.EnglishName;
                }
                catch (Exception) { }
            }
            // Tax-profile codes the runtime lacks get RegionInfo's English name if it accepts the
            // code, otherwise the bare code as the name.
            foreach (string code in TaxProfiles.CountryCodes())
            {
                if (!byCode.ContainsKey(code))
                {
                    string name = code;
                    try { name = new RegionInfo(code).EnglishName; } catch (Exception) { }
                    byCode[code] = name;
                }
            }
            // DZ is added under its English name when no earlier source supplied it.
            if (!byCode.ContainsKey("DZ")) byCode["DZ"] = "Algeria";
            // Localized names replace the English ones where the table has an entry for the code.
            Dictionary<string, string> translated = FairHotelCountries.LocalizedNames(L.Cur);
            // Items take the form "CODE  Name" with two spaces; SelectCountry and CountryOf depend
            // on that exact separator.
            var items = byCode.Select(kv => kv.Key + "  " +
                (translated.TryGetValue(kv.Key, out string local) ? local : kv.Value)).ToList();
            lcCountryItems[L.Cur] = items;
            return items;
        }

        void ApplyLandedCountries()
        {
            // The combos are rebuilt only when the language has changed since the last fill.
            if (lcCountryLanguage == L.Cur) return;
            string[] items = CountryItems().ToArray();
            foreach (ComboBox cb in new[] { lcOriginC, lcDestC })
            {
                // The selected code is read before clearing, so the same country stays selected in
                // the newly worded list.
                string code = CountryOf(cb);
                cb.Items.Clear();
                cb.Items.AddRange(items);
                SelectCountry(cb, code);
            }
            lcCountryLanguage = L.Cur;
        }

        static void SelectCountry(ComboBox cb, string code)
        {
            // Codes are compared trimmed and upper-cased, so " de" selects "DE  …".
            code = (code ?? "").Trim().ToUpperInvariant();
            // An empty code clears the selection instead of adding a placeholder.
            if (code == "") { cb.SelectedIndex = -1; return; }
            int i = -1;
            // The first item starting with "CODE  " is chosen; the two spaces stop "A" from
            // matching "AD".
            for (int k = 0; k < cb.Items.Count && i < 0; k++)
                if (((string)cb.Items[k]).StartsWith(code + "  ", StringComparison.Ordinal)) i = k;
            // An unknown code is appended as "CODE  ?", so it stays selected and CountryOf still
            // returns the code.
            if (i < 0) i = cb.Items.Add(code + "  ?");
            cb.SelectedIndex = i;
        }
        /// <summary>
        /// Returns null when nothing is selected, otherwise the text before the first double space.
        /// </summary>
        static string CountryOf(ComboBox cb) =>
            (cb.SelectedItem as string)?.Split(new[] { "  " }, 2, StringSplitOptions.None)[0];

        // The lane names follow the consignment: Air, Road, Rail and Multi are scoped per transport mode; Sea
        // reuses the group-wide labels.
        string StageName(int i)
        {
            // Without a consignment the Sea labels are used; Road and Rail share the "Land"
            // suffix.
            string lane = (lcCur != null ? (TransportMode)lcCur.Mode : TransportMode.Sea) switch
            {
                TransportMode.Air => "Air",
                TransportMode.Road => "Land",
                TransportMode.Rail => "Land",
                TransportMode.Multimodal => "Multi",
                _ => ""
            };
            // For stage 2 by air the key is "lcSt2Air"; when L.T returns the key unchanged, the
            // plain "lcSt2" text is used.
            string key = "lcSt" + i + lane;
            string scoped = L.T(key);
            return scoped != key ? scoped : L.T("lcSt" + i);
        }

        RectangleF[] StageRects()
        {
            // Only the heights are scaled by ReadabilityScale; the horizontal layout stays as
            // StageRects computed it.
            RectangleF[] rects = StageRects(lcJourney.ClientSize.Width, lcBoxTop);
            for (int k = 0; k < rects.Length; k++) rects[k].Height *= ReadabilityScale;
            return rects;
        }

        /// <summary>
        /// Uses the fixed 16-pixel top, the same floor BoxTop applies.
        /// </summary>
        internal static RectangleF[] StageRects(int clientWidth) =>
            StageRects(clientWidth, 16f);

        /// <summary>
        /// Eight equal cells with each box inset 6 pixels: a client width of 820 gives a width of
        /// 800 and cells of 100, so box 0 spans x 16 to 104 with a height of 62; the width never
        /// drops below 400.
        /// </summary>
        internal static RectangleF[] StageRects(int clientWidth, float top)
        {
            float width = Math.Max(400, clientWidth - 20f);
            float cell = width / 8f;
            var rects = new RectangleF[8];
            for (int i = 0; i < 8; i++)
                rects[i] = new RectangleF(10 + i * cell + 6, top, cell - 12, 62);
            return rects;
        }

        // The boxes start below the measured risk label, never less than 16 pixels down.
        internal static float BoxTop(float labelHeight) => Math.Max(16f, (float)Math.Ceiling(labelHeight) + 3f);

        /// <summary>
        /// Places the label 2 pixels above the boxes, but never above the top: boxTop 19 with a
        /// 14-pixel label gives 3.
        /// </summary>
        internal static float RiskLabelTop(float boxTop, float labelHeight) =>
            Math.Max(0f, boxTop - 2f - labelHeight);

        /// <summary>
        /// Tests only x. Widening each box by its 6-pixel inset covers the whole cell, so gaps
        /// count as a stage; the first box wins on a shared edge, and -1 means outside every cell.
        /// </summary>
        int StageAt(int x)
        {
            RectangleF[] rects = StageRects();
            for (int i = 0; i < 8; i++)
                if (x >= rects[i].Left - 6 && x <= rects[i].Right + 6) return i;
            return -1;
        }

        void JourneyPaint(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // lcBoxTop must be set before StageRects in this same paint, because the rectangles
            // and StageAt both read it.
            using (Font probeHeadFont = ReadableDisplayFont(UiFont(), 8.25f, FontStyle.Bold))
                lcBoxTop = BoxTop(g.MeasureString("Ag", probeHeadFont).Height);
            RectangleF[] rects = StageRects();
            TransportMode mode = lcCur != null ? (TransportMode)lcCur.Mode : TransportMode.Sea;
            // The faint connecting line is drawn first, so the boxes paint over it and it shows
            // only in the gaps.
            using (var faint = new Pen(Color.FromArgb(170, 180, 200), 3))
                g.DrawLine(faint, rects[0].Left, rects[0].Top + 24, rects[7].Right, rects[7].Top + 24);
            using (Font small = ReadableDisplayFont("Tahoma", 8.25f, FontStyle.Regular),
                bold = ReadableDisplayFont("Tahoma", 8.25f, FontStyle.Bold))
            {
                // One text line plus 2 pixels, used for both the stage name row and the total row.
                float headRows = (float)Math.Ceiling(small.GetHeight()) + 2;
                for (int i = 0; i < 8; i++)
                {
                    var r = rects[i];
                    bool current = lcStage == (Stage)i;
                    using (GraphicsPath box = Rounded(r, 8))
                    {
                        using (var fill = new SolidBrush(current ? Color.FromArgb(232, 240, 255) : Color.FromArgb(250, 251, 253)))
                        using (var line = new Pen(current ? Color.FromArgb(40, 90, 200) : Color.FromArgb(190, 198, 214),
                            current ? 2.2f : 1.2f))
                        {
                            g.FillPath(fill, box);
                            g.DrawPath(line, box);
                        }
                    }
                    // The icon centre scales with ReadabilityScale like the box heights, so it
                    // stays inside the taller box.
                    DrawIcon(g, i, new PointF(r.Left + r.Width / 2, r.Top + 18 * ReadabilityScale), mode);
                    var fmt = new StringFormat
                    {
                        Alignment = StringAlignment.Center,
                        Trimming = StringTrimming.EllipsisCharacter
                    };
                    g.DrawString(StageName(i), current ? bold : small, Brushes.Black,
                        new RectangleF(r.Left, r.Top + 34 * ReadabilityScale, r.Width, headRows), fmt);
                    if (lcRes != null)
                    {
                        // Only expenses that LcSplitOf assigns to this stage feed the bar and the
                        // total.
                        List<ExpenseResult> exps = lcRes.Expenses.Where(x => LcSplitOf(x) == (Stage)i).ToList();
                        int legRows = exps.Count;
                        float bx = r.Left + 6, bw = r.Width - 12;
                        if (legRows > 0)
                        {
                            int yours = exps.Count(x => x.State == "yours");
                            int confirm = exps.Count(x => x.State == "confirm");
                            // The bar splits by count: with 4 expenses, 2 "yours" and 1 "confirm"
                            // on a 76-pixel bar, green takes 38, gold 19 and grey the other 19.
                            float yw = bw * yours / legRows, cw = bw * confirm / legRows;
                            using (var green = new SolidBrush(Color.FromArgb(60, 170, 90)))
                                g.FillRectangle(green, bx, r.Bottom - 10, yw, 5);
                            using (var gold = new SolidBrush(Color.FromArgb(235, 190, 40)))
                                g.FillRectangle(gold, bx + yw, r.Bottom - 10, cw, 5);
                            using (var grey = new SolidBrush(Color.FromArgb(185, 185, 185)))
                                g.FillRectangle(grey, bx + yw + cw, r.Bottom - 10, bw - yw - cw, 5);
                        }
                        // Only included expenses add to the box total, although all of them count
                        // in the coloured bar.
                        decimal legTotal = exps.Where(x => x.Included).Sum(x => x.AmountRep);
                        // The sixth box also carries both recoverable and non-recoverable tax.
                        if (i == 5) legTotal += lcRes.TaxNonRecovRep + lcRes.TaxRecovRep;
                        // Only the buyer's first box carries the goods invoice.
                        if (i == 0 && lcCur != null && lcCur.UserIsBuyer) legTotal += lcRes.InvoiceRep;
                        // A zero total draws nothing, so an empty stage shows no "0.00".
                        if (legTotal != 0)
                            g.DrawString(LandedMoney(legTotal), small, Brushes.DarkGreen,
                                new RectangleF(r.Left, r.Bottom + 2, r.Width, headRows), fmt);
                    }
                    // The per-box format is disposed by hand at the end of each pass through the
                    // loop.
                    fmt.Dispose();
                }
                // The risk marker: where risk passes under the shipment's incoterm and place kind.
                lcRiskTop = lcRiskPole = RectangleF.Empty;
                // Without a consignment or loaded rules no marker is drawn, and the empty
                // rectangles leave RiskHover with no tip.
                if (lcCur != null && LandedRules.Loaded)
                {
                    RiskMarkGeo mark = RiskMark(LandedRules.RiskPosition(lcCur.Incoterm, lcCur.PlaceKind), rects);
                    string label = RiskShort(lcCur.Incoterm, lcCur.PlaceKind);
                    using (Font risk = ReadableDisplayFont(UiFont(), 8.25f, FontStyle.Bold))
                    using (var noWrap = new StringFormat(StringFormatFlags.NoWrap) { Trimming = StringTrimming.EllipsisCharacter })
                    {
                        SizeF tq = g.MeasureString(label, risk);
                        float top = RiskLabelTop(rects[0].Top, tq.Height);
                        // The flag is 10 pixels tall; centre is its top edge, offset so the flag
                        // sits vertically centred on the label.
                        float x = mark.X, centre = top + Math.Max(0f, (tq.Height - 10f) / 2f);
                        using (var stem = new Pen(Color.Firebrick, 2))
                            g.DrawLine(stem, x, centre, x, mark.PoleBottom);
                        // Only an in-box mark gets the downward arrowhead and the tick near the
                        // box bottom.
                        if (mark.InBox)
                        {
                            RectangleF br = rects[mark.Box];
                            g.FillPolygon(Brushes.Firebrick, new[] { new PointF(x - 4.5f, br.Top - 1.5f), new PointF(x + 4.5f, br.Top - 1.5f), new PointF(x, br.Top + 4) });
                            using (var tick = new Pen(Color.Firebrick, 2.5f))
                                g.DrawLine(tick, x, mark.TickTop, x, mark.TickBottom);
                        }
                        // The flag flips to the free side when the label cannot fit.
                        bool flip;
                        // The label rectangle is clipped to the room on the chosen side, and the
                        // ellipsis trims anything longer.
                        RectangleF lq = RiskLabelRect(x, top, tq, lcJourney.ClientSize.Width, out flip);
                        g.FillPolygon(Brushes.Firebrick, flip
                            ? new[] { new PointF(x, centre), new PointF(x - 16, centre + 5), new PointF(x, centre + 10) }
                            : new[] { new PointF(x, centre), new PointF(x + 16, centre + 5), new PointF(x, centre + 10) });
                        g.DrawString(label, risk, Brushes.Firebrick, lq, noWrap);
                        // The hover area joins the label with the flag triangle on whichever side
                        // the flag was drawn.
                        lcRiskTop = RectangleF.Union(lq, new RectangleF(flip ? x - 17f : x - 2f, centre - 2f, 19f, 14f));
                        // The pole's hover area is 8 pixels wide and runs from the flag down to
                        // the pole's end.
                        lcRiskPole = new RectangleF(x - 4f, centre, 8f, mark.PoleBottom - centre + 1f);
                    }
                }
                // The track is painted last, so it draws over the boxes and the marker.
                using (var strip = new StringFormat { Alignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter })
                    TrackJourneyPaint(g, rects, small, strip);
            }
        }

        // Where the risk mark sits, how far its pole runs and, inside a box, where its tick goes.
        internal struct RiskMarkGeo
        {
            public float X, PoleTop, PoleBottom, TickTop, TickBottom;
            public bool InBox;
            public int Box;
        }

        // A position close to a whole number marks the gap between two boxes (or an outer edge); any other
        // position is a pole plus tick inside its box, kept 8 pixels clear of the box's edges.
        internal static RiskMarkGeo RiskMark(double pos, RectangleF[] rects)
        {
            // pos 2.5 lands mid box 2; pos 3.0 or 2.95 gives the gap between boxes 2 and 3; -1
            // clamps to the left outer edge and 8 to the right.
            int n = rects.Length;
            int box = (int)Math.Floor(pos);
            double frac = pos - box;
            if (box < 0) { box = 0; frac = 0; }
            else if (box >= n) { box = n - 1; frac = 1; }
            RectangleF r = rects[box];
            if (frac >= 0.9 || frac <= 0.1)
            {
                // Tolerance absorbs floating-point error, which an exact 0/1 check would miss.
                int wall = frac >= 0.9 ? box : box - 1;
                // Outer walls sit 6 pixels beyond the end boxes; inner walls sit midway between
                // neighbours.
                float x = wall < 0 ? rects[0].Left - 6
                    : wall >= n - 1 ? rects[n - 1].Right + 6
                    : (rects[wall].Right + rects[wall + 1].Left) / 2f;
                // A gap mark has no box and no tick, and its pole runs 4 pixels past the box
                // bottom.
                return new RiskMarkGeo { X = x, PoleTop = r.Top - 12, PoleBottom = r.Bottom + 4, Box = -1 };
            }
            // Inside a box, x follows frac across the width but is clamped 8 pixels from each
            // side.
            return new RiskMarkGeo
            {
                X = Math.Max(r.Left + 8, Math.Min(r.Right - 8, r.Left + (float)frac * r.Width)),
                PoleTop = r.Top - 12, PoleBottom = r.Top, TickTop = r.Bottom - 13, TickBottom = r.Bottom - 2,
                InBox = true, Box = box
            };
        }

        // The label sits right of the mark unless it does not fit there and the left has more room.
        internal static RectangleF RiskLabelRect(float x, float top, SizeF text, float width, out bool left)
        {
            // Room is measured past the 18-pixel flag and a 2-pixel margin: width 800, x 700 gives
            // 80 on the right and 680 on the left.
            float room = width - 2f - (x + 18f), roomLeft = x - 18f - 2f;
            // A 150-pixel label there does not fit in 80 pixels, and the left has more room, so it
            // flips and starts at x 532.
            left = text.Width > room && roomLeft > room;
            // The width is capped at the room on the chosen side, and never goes below zero.
            float w = Math.Max(0f, Math.Min(text.Width, left ? roomLeft : room));
            return new RectangleF(left ? x - 18f - w : x + 18f, top, w, text.Height);
        }

        /// <summary>
        /// Returns a new font on each call, which the caller then owns and must dispose.
        /// </summary>
        internal static Font RiskFont() => new Font(UiFont(), 8.25f, FontStyle.Bold);

        /// <summary>
        /// Falls back from the term-and-place text to the term-only text, then to the generic risk
        /// label, whenever L.T returns the key unchanged.
        /// </summary>
        internal static string RiskShort(string term, PlaceKind kind)
        {
            string scoped = "lcRiskShort_" + term + "_" + kind;
            string t = L.T(scoped);
            if (t != scoped) return t;
            scoped = "lcRiskShort_" + term;
            t = L.T(scoped);
            return t != scoped ? t : L.T("lcRisk");
        }

        /// <summary>
        /// CIF and CIP add a third line keyed by term and role; without a consignment the tip is
        /// empty.
        /// </summary>
        string RiskTip()
        {
            if (lcCur == null) return "";
            string role = lcCur.UserIsBuyer ? "Buyer" : "Seller";
            string seam = "lcRiskTip" + lcCur.Incoterm + "_" + role;
            return RiskShort(lcCur.Incoterm, lcCur.PlaceKind) + "  (" + lcCur.Incoterm + ")\r\n"
                + L.T("lcRiskTip" + role)
                + (lcCur.Incoterm == "CIF" || lcCur.Incoterm == "CIP" ? "\r\n" + L.T(seam) : "");
        }

        // The tooltip is set only when its text changes, so moving within the marker does not reset it.
        void RiskHover(Point p)
        {
            // Hit-tests the rectangles stored by the last paint, so the tip follows the marker as
            // it was last drawn.
            string tip = lcRiskTop.Contains(p) || lcRiskPole.Contains(p) ? RiskTip() : "";
            if (tip == lcRiskTipShown) return;
            lcRiskTipShown = tip;
            lcTip.SetToolTip(lcJourney, tip);
        }
    }
}
