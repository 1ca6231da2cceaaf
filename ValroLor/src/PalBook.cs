/*
 * Lays a palletizing result out as a printable workbook. The first sheet gives each block of alike
 * packages a header and its item rows, and breaks pages by line budgets. It also records each
 * package's start page in the starts list. A summary sheet, a part listing and a checks sheet
 * follow, and a loading order sheet is added only when a load is passed. The summary reads starts,
 * so the package sheet must be built first. Text widths come from Chars, which measures with fonts
 * shared in static fields that are created on first use.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace ValroLor
{
    // The palletizing result laid out for print, as an .xlsx book. The book is derived
    // from the same PalList the screen and the labels are printed from.
    public static class PalBook
    {
        // Item lines on a package's first page and on each continuation page.
        public const int FirstLines = 36, ContLines = 41;

        // Explicit page-break budget. Make() stops adding them at this cap and says so
        // on the summary sheet instead.
        public const int MaxBreaks = 1000;

        /// <summary>
        /// Allowance multiplied onto a column's room (its width minus one) before text counts as
        /// too wide. It is used for the name column and the note column.
        /// </summary>
        internal const double Shrink8 = 1.25;
        /// <summary>
        /// Width, in digit widths as Chars measures them, that the source line must fit in before
        /// Make stops shortening it.
        /// </summary>
        internal const double SourceBudget = 117;

        /// <summary>
        /// Created on the first Chars call and then reused by every later measurement.
        /// </summary>
        static Font headFont;
        static Font digitFont;
        /// <summary>
        /// Pixel width of one digit of the body font, averaged over ten zeros. Every width in this
        /// class is expressed in this unit.
        /// </summary>
        static double digitPx;

        #region Layout

        /// <summary>
        /// Builds the book without loading data, so no Load sheet and no loading columns appear.
        /// </summary>
        public static XlsxBook Make(PalList l, string lang, string supplier, DateTime printed,
                                    out List<int> starts)
        {
            return Make(l, lang, supplier, printed, null, out starts);
        }

        // load, when given, adds the Load sheet, the loading columns and the printed line.
        // Null leaves them out.
        public static XlsxBook Make(PalList l, string lang, string supplier, DateTime printed,
                                    PalBookLoad load, out List<int> starts)
        {
            // Shorthands for looking up a text, formatting a text with arguments, and formatting a
            // number, all in the book's language.
            Func<string, string> L = k => PalText.In(lang, k);
            Func<string, object[], string> F = (k, a) => PalText.F(lang, k, a);
            Func<double, string> N = v => PalText.N(lang, v, "#,##0.##");
            // Only the file name, without its folder, appears in the source lines and the footers.
            string file = System.IO.Path.GetFileName(l.Path);
            string day = printed.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

            // Supplier and file are cut shorter until the line fits its budget.
            string source = "";
            // Tries cuts of 80, 76 and so on down to 12 characters and stops at the first that
            // fits. If none fits, the text cut at 12 is kept.
            for (int cut = 80; cut >= 12; cut -= 4)
            {
                source = F("palSource", new object[] { Cut(supplier, cut), Cut(file, cut), day });
                if (Chars(source, false) <= SourceBudget) break;
            }

            // starts gets one entry per package in l.Packages order, because blocks cover the
            // packages in index order. Each entry is a page number, or 0 once page breaks ran out.
            var book = new XlsxBook();
            starts = new List<int>();

            // Blocks merges consecutive cartons only when they match on every field the
            // sheet and the checks report on - and, with a load, on where they went.
            var blocks = Blocks(l, load == null ? null : new Func<PalPackage, string>(p =>
                load.Outcome.Find(p.Key) == null ? "out " + (LeftWhy(lang, load, p.Key) ?? "") : "in"));
            // contents maps each package key to its items, and findings maps it to its checks.
            // Both are filled for every package, so the lookups below find every key.
            var contents = Contents(l);
            var findings = ChecksOf(l);
            // For each line, the distinct check codes raised on it. They are printed in the note
            // column of that line's rows.
            var atLine = l.Checks.Where(c => c.Line != null)
                .GroupBy(c => c.Line)
                .ToDictionary(g => g.Key, g => g.Select(c => c.Code).Distinct().ToList());
            // Package key to number, used to sort the parts sheet. Keys must be distinct, or
            // ToDictionary throws.
            var noOf = l.Packages.ToDictionary(p => p.Key, p => p.No);
            // Caches each line's runs, so a line shared over many blocks is scanned only once.
            var where = new Dictionary<PalLine, List<int[]>>();

            // These decide which content weight text a header shows, and whether gross columns and
            // totals are filled at all.
            var anyNet = l.Lines.Any(x => !double.IsNaN(x.NetT));
            var anyGross = l.Lines.Any(x => !double.IsNaN(x.GrossT));

            // What the package's contents weigh, as far as the lines say.
            Func<PalPackage, string> contentText = p => p.Added ? ""
                : anyGross && anyNet ? F("palContent", new object[] { p.ContentGross, p.ContentNet })
                : anyGross ? F("palContentG", new object[] { p.ContentGross })
                : anyNet ? F("palContentN", new object[] { p.ContentNet })
                : "";

            // The package sheet. Its eight columns follow the order of heads below.
            var fc = book.Add(L("palShSheets"));
            // widths[2] is the name column and widths[7] is the note column. Both are used below
            // to measure fit.
            var widths = new double[] { 4, 16, 27, 6, 8, 9, 10, 14 };
            for (int i = 0; i < widths.Length; i++) fc.Width(i + 1, widths[i]);
            fc.Footer = FooterOf(file, L("palColPage"));

            // DeclCount is what the input itself declared; without it, what was found.
            int declCount = l.DeclCount > 0 ? l.DeclCount : l.Found;
            // Printed as the total in a built pallet's title, as declCount is in a numbered
            // package's title.
            int builtCount = l.Packages.Count(x => x.Built);
            var heads = new[] { L("palColItem"), L("palColPart"), L("palColName"), L("palColUnit"),
                                   L("palColQty"), L("palColGrossU"), L("palColGross"), L("palColNote") };

            // Writes the column headings at row r. It is called under each block header and under
            // each continuation heading.
            Action<int> head = r =>
            {
                for (int i = 0; i < heads.Length; i++) fc.Text(r, i + 1, heads[i], XStyle.HeadFit);
                fc.Height(r, 18);
            };
            // row is the next free row, and page is the page that row prints on. Once paged turns
            // false it stays false.
            int row = 1, page = 1; bool paged = true;
            // The break goes in after row - 1, so row opens a new page. At MaxBreaks no more
            // breaks are added, page stops advancing, and every later package is recorded with
            // start 0.
            Action brk = () =>
            {
                if (fc.Breaks.Count < MaxBreaks) { fc.Breaks.Add(row - 1); page++; }
                else paged = false;
            };

            // A block is one package, or a run of consecutive alike cartons printed once for all
            // of them.
            for (int bi = 0; bi < blocks.Count; bi++)
            {
                var blk = blocks[bi];
                var first = l.Packages[blk[0]];
                var last = l.Packages[blk[blk.Count - 1]];
                if (row > 1) brk();      // every block after the first starts a page
                // Every member of a block starts on the same page.
                foreach (int member in blk) starts.Add(paged ? page : 0);

                // Blocks merges only packages whose items and check codes match, so the first
                // member stands for the whole block.
                var items = contents[first.Key];
                var own = findings[first.Key];

                // A numbered package prints two digits, so 7 gives "07". An added package prints
                // its key, and anything else prints nothing.
                string num = first.No > 0 ? first.No.ToString("00", CultureInfo.InvariantCulture)
                                          : (first.Added ? first.Key : "");
                // Title choice. A single built pallet uses the pallet title with builtCount, and a
                // single numbered package uses the package title with declCount. With no number
                // the no-case text is used, and a block prints its first and last numbers, e.g. 05
                // to 08.
                bool many = blk.Count > 1;
                string title = !many
                    ? (first.Built ? F("palPalTitle", new object[] { num, builtCount })
                                   : (num != "" ? F("palPkgTitle", new object[] { num, declCount })
                                                : L("palNoCase")))
                    : F("palCartons", new object[] { num, last.No.ToString("00", CultureInfo.InvariantCulture) });

                // Six header rows follow: title with weight, kind and size, weights, counts, load
                // or source, and warnings. The heading row comes next, so the header takes seven
                // rows.
                fc.Text(row, 1, title, XStyle.Title22);
                fc.Merge(row, 1, row, 5);
                fc.Text(row, 6, double.IsNaN(first.Kg) ? "" : N(first.Kg) + " kg", XStyle.Title22Right);
                fc.Merge(row, 6, row, 8);
                fc.Height(row, 30);

                // The volume is shown with three decimals. A built pallet whose size was estimated
                // says so.
                string dims = first.L > 0 ? Dims(lang, first) + " cm · " + PalText.N(lang, first.Cbm, "0.000") + " m³"
                          + (first.Built && first.EstSize ? " (" + L("palEstCtnSize") + ")" : "")
                          : L("palNoDims");
                var kind = KindText(lang, first) + " · " + dims
                           + (many ? " · " + F("palCtnSame", new object[] { blk.Count }) : "");
                // When the operator entered the kind or a dimension, the line names who did, and
                // the row turns red.
                var typed = TypedBy(lang, first, "kind", "L", "W", "H");
                fc.Text(row + 1, 1, kind + (typed != "" ? " · " + typed : ""),
                        typed != "" ? XStyle.TextRed : XStyle.Fit);
                fc.Merge(row + 1, 1, row + 1, 8);
                fc.Height(row + 1, 16);

                // A typed weight wins. A built pallet shows gross, gross minus tare, and tare, so
                // Kg 412 with Tare 25 prints 412, 387 and 25.
                var typedKg = TypedBy(lang, first, "kg");
                string weight = typedKg != "" ? F("palWeightTyped", new object[] { first.Kg, typedKg })
                                : !double.IsNaN(first.Kg)
                                    ? (!first.Built ? F(many ? "palWeightsEach" : "palWeights", new object[] { first.Kg })
                                               : F("palWeightBuilt", new object[] { first.Kg, first.Kg - first.Tare, first.Tare })
                                                 + (first.EstKg ? " (" + L("palEstimated") + ")" : ""))
                                    : L("palNoWeight");
                // The content weight joins the weight line only when the lines carry weights and
                // the package was not added.
                var contentLine = contentText(first);
                fc.Text(row + 2, 1, weight + (contentLine != "" ? " · " + contentLine : ""), XStyle.Fit);
                fc.Merge(row + 2, 1, row + 2, 8);
                fc.Height(row + 2, 16);

                // Built pallets also report their carton count. Refs counts distinct parts, or
                // names where a line has no part.
                fc.Text(row + 3, 1, (first.Built ? F("palCountsBuilt", new object[] { first.Cartons, Refs(items), first.Pieces })
                                          : F("palCounts", new object[] { Refs(items), first.Pieces })), XStyle.Plain);
                fc.Merge(row + 3, 1, row + 3, 8);
                fc.Height(row + 3, 16);

                // Where this package is meant to go, written where the supplier reads it. A carton
                // that was not loaded says why.
                string loadLine = load == null
                    ? (first.OutWhy(lang) != null
                        ? F("palNotLoaded", new object[] { first.OutWhy(lang) }) + " · " + F("palPrinted", new object[] { day })
                        : null)
                    : LoadLine(lang, load, first, day);
                // Two cartons in one block are either both loaded or both left - there is no
                // single row in a container that means the pair.
                if (many && load != null && load.Outcome.Find(first.Key) != null) loadLine = null;
                // When there is no load line, the row shows the shortened source line instead.
                fc.Text(row + 4, 1, loadLine ?? source, XStyle.Fit);
                fc.Merge(row + 4, 1, row + 4, 8);
                fc.Height(row + 4, 16);

                // Only warning-level checks are shown. The first one prints in full with a count
                // of the rest, so three warnings print the first plus "(+2)".
                var all = own.Where(c => c.Level == "W").ToList();
                fc.Text(row + 5, 1, all.Count > 0 ? F("palToCheck", new object[] { Message(lang, all[0]) + (all.Count > 1 ? " (+" + (all.Count - 1) + ")" : "") }) : "",
                        XStyle.TextRed);
                fc.Merge(row + 5, 1, row + 5, 8);
                fc.Height(row + 5, 16);
                head(row + 6);
                row += 7;

                // lines counts the item slots used on the current page. cap is FirstLines under
                // the block header and ContLines after a continuation heading.
                int lines = 0, cap = FirstLines;
                var rows = new List<int>();
                foreach (var it in items)
                {
                    var ln = it.Line;
                    var pos = new List<string>();

                    // On a built pallet, names which of its cartons hold this share.
                    if (first.Built && it.Share != null && it.Share.Cartons != "")
                        pos.Add(F("palCtnOn", new object[] { it.Share.Ctns, it.Share.Cartons }));

                    // A line shared over several packages names the other holders. With built
                    // pallets, Where lists numbered runs outside this block plus built keys. A
                    // built first package passes 0..0, so no numbered run is excluded.
                    if (ln.Shares.Count > 1)
                    {
                        List<int[]> runs;
                        if (!where.TryGetValue(ln, out runs)) where[ln] = runs = Runs(ln);
                        var also = l.Built != null
                            ? Where(ln, first.Key, first.Built ? 0 : first.No, first.Built ? 0 : last.No)
                            : Others(runs, first.No, last.No);
                        if (also != "") pos.Add(F("palAlsoIn", new object[] { also }));
                    }
                    // The line's own carton note follows the holders.
                    if (ln.Cartons != "") pos.Add(F("palCtnNote", new object[] { ln.Cartons }));

                    List<string> flags;
                    // A line with no checks gets an empty flag list.
                    if (!atLine.TryGetValue(ln, out flags)) flags = new List<string>();
                    if (flags.Count > 0) pos.Add(string.Join(" ", flags.ToArray()));

                    // Measured rather than assumed: a row that overflows opens in Excel with
                    // the text visibly cut off.
                    string note = string.Join(" · ", pos.ToArray());
                    // Only built pallets move a wide note to its own row. nw is that row's height
                    // in points and nL the item slots it uses. With the widths above, room is (14
                    // - 1) × 1.25 = 16.25, and span is 89 digit widths. A note up to 111.25 wide
                    // gets 15 points and one slot. A longer note taking 2 lines gets 29 points and
                    // 2 slots.
                    int nL = 0; double nw = 0;
                    if (first.Built && Chars(note, false) > (widths[7] - 1) * Shrink8)
                    {
                        double wide = Chars(note, false), span = widths.Skip(1).Sum() - 1;
                        nw = wide <= span * Shrink8 ? 15 : 13 * LinesIn(note, span + 1) + 3;
                        nL = (int)Math.Ceiling(nw / 15);
                    }
                    // Breaks before an item whose row and note would pass the cap. lines > 0 keeps
                    // at least one item under every heading, so a page never holds only headings.
                    if (lines > 0 && lines + 1 + nL > cap)
                    {
                        brk();
                        // The continuation heading and a fresh heading row take two rows.
                        fc.Text(row, 1, num != "" ? F("palPkgCont", new object[] { num })
                                                  : L("palNoCase"), XStyle.Title16);
                        fc.Merge(row, 1, row, 8);
                        fc.Height(row, 24);
                        head(row + 1);
                        row += 2;
                        lines = 0;
                        cap = ContLines;
                    }
                    fc.Text(row, 1, ln.Item, XStyle.Boxed);
                    fc.Text(row, 2, ln.Part, XStyle.Boxed);
                    // The name is capped at 40 characters, then shortened further until it fits
                    // the name column.
                    fc.Text(row, 3, CutTo(ln.Name, 40, widths[2]), XStyle.Boxed);
                    fc.Text(row, 4, ln.Unit, XStyle.Boxed);
                    // The line total is a formula E×F with its value cached. A line without a unit
                    // gross leaves both weight cells boxed and empty.
                    fc.Num(row, 5, (double)it.Qty, QtyStyle(it.Qty));
                    if (!double.IsNaN(ln.GrossU))
                    {
                        fc.Num(row, 6, ln.GrossU, KgStyle(ln.GrossU));
                        fc.Formula(row, 7, "E" + row + "*F" + row, (double)it.Qty * ln.GrossU, XStyle.Num1);
                    }
                    else { fc.Style(row, 6, XStyle.Boxed); fc.Style(row, 7, XStyle.Boxed); }
                    // When the note moved to its own row, the note cell stays empty.
                    fc.Text(row, 8, nL > 0 ? "" : note, XStyle.Boxed);
                    // rows keeps the item rows only, so the totals skip headings and note rows.
                    fc.Height(row, 15); rows.Add(row); row++; lines++;
                    if (nL > 0)
                    {
                        // A note too wide for its column gets a row of its own under the line.
                        fc.Style(row, 1, XStyle.Boxed);
                        // A note taller than one line is shown red. The merged row spans columns 2
                        // to 8, and each cell in the span gets the same style so the borders
                        // match.
                        fc.Text(row, 2, note, nw > 15 ? XStyle.TextRedWrap : XStyle.Wrap);
                        fc.Merge(row, 2, row, 8);
                        for (int cc = 3; cc <= 8; cc++) fc.Style(row, cc, nw > 15 ? XStyle.TextRedWrap : XStyle.Wrap);
                        fc.Height(row, nw);
                        row++; lines += nL;
                    }
                }
                // Totals row. Quantity and gross are sums over the item rows only.
                fc.Text(row, 4, L("palTotal"), XStyle.TotalText);
                if (rows.Count > 0)
                {
                    // Item rows are split by continuation headings and note rows, so the sum lists
                    // ranges. When SumOf gives null for too many ranges, a plain value is written
                    // instead.
                    string e = SumOf(rows, "E"), g = SumOf(rows, "G");
                    double acE = (double)items.Sum(x => x.Qty);
                    double acG = items.Where(x => !double.IsNaN(x.Line.GrossU)).Sum(x => (double)x.Qty * x.Line.GrossU);
                    // Whole-number format only when every quantity in the package is whole.
                    XStyle t = items.All(x => x.Qty == decimal.Truncate(x.Qty)) ? XStyle.TotalNum0 : XStyle.TotalNum2;
                    if (e != null) fc.Formula(row, 5, e, acE, t); else fc.Num(row, 5, acE, t);
                    if (!anyGross) fc.Style(row, 7, XStyle.Boxed);
                    else if (g != null) fc.Formula(row, 7, g, acG, XStyle.TotalNum1); else fc.Num(row, 7, acG, XStyle.TotalNum1);
                }
                else
                {
                    // A package with no items still gets a totals row, showing zeros.
                    fc.Num(row, 5, 0, XStyle.TotalNum0);
                    if (anyGross) fc.Num(row, 7, 0, XStyle.TotalNum1); else fc.Style(row, 7, XStyle.Boxed);
                }
                fc.Height(row, 16); row++;
            }

            // The sheet a hand checks a load from, not a second copy of the packing.
            var su = book.Add(L("palShSummary")); su.Landscape = true;
            // With a load, three columns are added: container, step and place.
            var wid = load == null ? new double[] { 9, 30, 16, 9, 12, 12, 12, 14, 10, 8, 12 }
                                   : new double[] { 9, 30, 16, 9, 12, 12, 12, 14, 10, 8, 12, 12, 8, 34 };
            for (int c = 0; c < wid.Length; c++) su.Width(c + 1, wid[c]);
            su.Footer = FooterOf(file, L("palColPage"));
            // Rows 1 to 6 are text merged across the first eleven columns. Row 6 is written only
            // for a break cap note or a pallet summary.
            su.Text(1, 1, L("palSumTitle"), XStyle.Title16); su.Merge(1, 1, 1, 11); su.Height(1, 24);
            su.Text(2, 1, F("palSource", new object[] { supplier ?? "", file, day }), XStyle.Fit); su.Merge(2, 1, 2, 11);
            su.Text(3, 1, F("palFromPl", new object[] { file + (l.Sheet != "" ? " · " + l.Sheet : "") }), XStyle.Fit); su.Merge(3, 1, 3, 11);
            su.Text(4, 1, F("palSumHint", new object[] { L("palShSheets"), L("palColPage") }), XStyle.Note); su.Merge(4, 1, 4, 11);
            su.Text(5, 1, L("palHandNote"), XStyle.Note); su.Merge(5, 1, 5, 11);
            // The first package recorded without a page marks where breaks ran out. That is the
            // only way a 0 enters starts, since page begins at 1.
            int capped = starts.IndexOf(0);
            string order = l.Built != null ? PalPalletize.Summary(lang, l.Built) : null;
            if (capped >= 0)
            { su.Text(6, 1, CapNote(lang, lang, l.Packages[capped]) + (order != null ? " · " + order : ""), XStyle.TextRed); su.Merge(6, 1, 6, 11); }
            else if (order != null)
            { su.Text(6, 1, order, XStyle.Fit); su.Merge(6, 1, 6, 11); }
            // Row 6 gets its height even when left empty.
            for (int r = 2; r <= 6; r++) su.Height(r, 15);
            // Declared and computed sit in columns of their own.
            su.Text(7, 1, "", XStyle.Head); su.Merge(7, 1, 7, 4); for (int c = 2; c <= 4; c++) su.Style(7, c, XStyle.Head);
            su.Text(7, 5, L("palSumDeclared"), XStyle.Head);
            su.Text(7, 6, L("palSumComputed"), XStyle.Head);
            su.Height(7, 18);
            // Line totals skip lines without a weight, rather than letting NaN spoil the sum.
            double tNet = l.Lines.Where(x => !double.IsNaN(x.NetT)).Sum(x => x.NetT);
            double tGross = l.Lines.Where(x => !double.IsNaN(x.GrossT)).Sum(x => x.GrossT);
            // Computed package totals count only numbered packages. Kg and volume stay NaN,
            // printed as "-", when no numbered package has them.
            var nums = l.Packages.Where(p => p.No > 0).ToList();
            bool hasAny = nums.Any(x => !double.IsNaN(x.Kg)), hasM = nums.Any(x => x.Cbm > 0);
            double tKg = hasAny ? nums.Where(x => !double.IsNaN(x.Kg)).Sum(x => x.Kg) : double.NaN;
            double tM = hasM ? nums.Sum(x => x.Cbm) : double.NaN;
            // Each row holds a label, the declared value, the computed value and a style. Missing
            // values are NaN, and the ternaries widen the counts to double for the casts below.
            var stats = new[]
            {
                new object[] { L("palSumPackages"), l.DeclCount >= 0 ? l.DeclCount : double.NaN, l.Built != null ? l.Built.Found : (double)nums.Count, XStyle.Num0 },
                new object[] { L("palColPieces"),   l.RowQty >= 0   ? (double)l.RowQty   : double.NaN, (double)l.Lines.Sum(x => x.Qty), XStyle.Num0 },
                new object[] { L("palSumNet"),  !double.IsNaN(l.DeclNet)  ? l.DeclNet  : l.RowNet,  anyNet  ? tNet  : double.NaN, XStyle.Num2 },
                new object[] { L("palSumGross"),!double.IsNaN(l.DeclGross)? l.DeclGross: l.RowGross, anyGross? tGross: double.NaN, XStyle.Num2 },
                new object[] { L("palSumGrossPk"), !double.IsNaN(l.DeclGross) ? l.DeclGross : l.RowGross, tKg,   XStyle.Num2 },
                new object[] { L("palSumVolume"), l.DeclCbm, tM, XStyle.Num3 },
            };
            int sr = 8;
            foreach (var o in stats)
            {
                su.Text(sr, 1, (string)o[0], XStyle.Boxed);
                su.Merge(sr, 1, sr, 4);
                for (int cc = 2; cc <= 4; cc++) su.Style(sr, cc, XStyle.Boxed);
                // Both values are doubles here, so the unboxing casts hold for every row.
                double dv = (double)o[1], cv = (double)o[2];
                var st = (XStyle)o[3];
                // A whole-number row that holds a fraction shows two decimals rather than a rounded figure.
                Func<double, XStyle> sty = x => st == XStyle.Num0 && Math.Abs(x - Math.Round(x)) > 1e-9 ? XStyle.Num2 : st;
                // A NaN value prints "-" rather than an empty or zero cell.
                if (double.IsNaN(dv)) su.Text(sr, 5, "-", XStyle.Boxed); else su.Num(sr, 5, dv, sty(dv));
                if (double.IsNaN(cv)) su.Text(sr, 6, "-", XStyle.Boxed); else su.Num(sr, 6, cv, sty(cv));
                su.Height(sr, 15);
                sr++;
            }
            sr++;
            // One column per heading. The loading headings are appended only with a load, matching
            // the wider width table.
            var scols = new[] { L("palColPkg"), L("palColKind"), L("palColDims"), "m³", L("palColDeclared"), L("palColContent"), L("palColDiff"), L("palColRefs"),
                                             L("palColPieces"), L("palColPage"), L("palLvlW") };
            if (load != null) scols = scols.Concat(new[] { L("palContainer"), L("palP_ColStep"), L("palP_ColPlace") }).ToArray();
            // HeadFor shrinks a heading whose longest word is wider than its column.
            for (int c = 0; c < scols.Length; c++) su.Text(sr, c + 1, scols[c], HeadFor(scols[c], wid[c]));
            // The heading row is marked as the sheet's title row range.
            su.Height(sr, 30); su.TitleRowsFrom = su.TitleRowsTo = sr;
            int firstRow = sr + 1; sr++;
            // The difference total needs a weight on every package.
            bool allKg = l.Packages.All(x => !double.IsNaN(x.Kg));
            for (int i = 0; i < l.Packages.Count; i++)
            {
                var p = l.Packages[i];
                var packed = contents[p.Key];
                // Built pallets show their key, numbered packages their number, and added packages
                // their key. Everything else prints "-".
                if (p.Built)
                    su.Text(sr, 1, p.Key, XStyle.Boxed);
                else if (p.No > 0)
                    su.Num(sr, 1, p.No, XStyle.Num0);
                else
                    su.Text(sr, 1, p.Added ? p.Key : "-", XStyle.Boxed);
                string what = p.No > 0 || p.Added ? KindText(lang, p) : L("palNoCaseShort");
                if (p.Typed != null && p.Typed.Count > 0) what += " - " + L("palCorrected");
                // The kind cell wraps red and doubles the row height when its estimated width,
                // with an 8% margin, passes the column.
                bool w = Chars(what, false) * 1.08 > wid[1] - 1;
                su.Text(sr, 2, what, w ? XStyle.TextRedWrap : XStyle.Wrap);
                su.Text(sr, 3, p.L > 0 ? Dims(lang, p) : "-", XStyle.Boxed);
                if (p.Cbm > 0) su.Num(sr, 4, p.Cbm, XStyle.Num3); else su.Style(sr, 4, XStyle.Boxed);
                if (!double.IsNaN(p.Kg)) su.Num(sr, 5, p.Kg, XStyle.Num1); else su.Style(sr, 5, XStyle.Boxed);
                // Content gross and the difference are left out for added packages and when no
                // line carries gross. The difference is the package weight minus its content as a
                // formula, e.g. 412 - 380 gives 32.
                if (anyGross && !p.Added) su.Num(sr, 6, p.ContentGross, XStyle.Num1); else su.Style(sr, 6, XStyle.Boxed);
                if (!double.IsNaN(p.Kg) && anyGross && !p.Added)
                    su.Formula(sr, 7, "E" + sr + "-F" + sr, p.Kg - p.ContentGross, XStyle.Num1);
                else su.Style(sr, 7, XStyle.Boxed);
                su.Num(sr, 8, Refs(packed), XStyle.Num0);
                su.Num(sr, 9, (double)p.Pieces, QtyStyle(p.Pieces));
                // The start page comes from the package sheet. It reads "-" once breaks had run
                // out.
                if (starts[i] > 0) su.Num(sr, 10, starts[i], XStyle.Num0); else su.Text(sr, 10, "-", XStyle.Boxed);
                // Information-level checks are left out, and each code appears once.
                su.Text(sr, 11, string.Join(" ", findings[p.Key].Where(c => c.Level != "I").Select(c => c.Code).Distinct().ToArray()), XStyle.Boxed);

                // Where it is, so the packages that were left are visible. A row for one that
                // WAS loaded ties it back to the loading order's step.
                bool longPlace = false;
                // A loaded package shows container, step and place. One left out shows "-" and its
                // reason, if any.
                if (load != null)
                {
                    var pl = load.Outcome.PlanOf(p.Key);
                    var placed = load.Outcome.Find(p.Key);
                    string spot;
                    if (placed != null)
                    {
                        su.Text(sr, 12, pl.BoxNo + " - " + pl.Box.Code, XStyle.Boxed);
                        su.Num(sr, 13, placed.Step, XStyle.Num0);
                        spot = PalReport.Place(lang, pl, placed);
                    }
                    else
                    {
                        var why = p.OutWhy(lang) ?? LeftWhy(lang, load, p.Key);
                        su.Text(sr, 12, "-", XStyle.Boxed);
                        su.Style(sr, 13, XStyle.Boxed);
                        spot = why != null ? F("palNotLoaded", new object[] { why }) : "";
                    }
                    longPlace = Chars(spot, false) * 1.08 > wid[13] - 1;
                    su.Text(sr, 14, spot, longPlace ? XStyle.TextRedWrap : XStyle.Wrap);
                }
                // Taller row when either the kind or the place wraps.
                su.Height(sr, w || longPlace ? 28 : 15); sr++;
            }
            su.Text(sr, 3, L("palTotal"), XStyle.TotalText);
            // Totals only when at least one package row was written. Each total is a SUM over all
            // package rows, with its value cached.
            if (sr > firstRow)
            {
                Action<int, XStyle, double> sumCol = (c, s, v) =>
                {
                    string col = InvoiceImport.Col(c - 1);
                    su.Formula(sr, c, "SUM(" + col + firstRow + ":" + col + (sr - 1) + ")", v, s);
                };
                // Columns without any value show "-" rather than a zero sum.
                if (hasM) sumCol(4, XStyle.TotalNum3, tM); else su.Text(sr, 4, "-", XStyle.TotalText);
                var na = l.Packages.Where(x => !double.IsNaN(x.Kg));
                if (na.Any()) sumCol(5, XStyle.TotalNum1, na.Sum(x => x.Kg)); else su.Text(sr, 5, "-", XStyle.TotalText);
                if (anyGross) sumCol(6, XStyle.TotalNum1, l.Packages.Sum(x => x.ContentGross)); else su.Text(sr, 6, "-", XStyle.TotalText);
                var nb = l.Packages.Where(x => !x.Added);
                if (anyGross && allKg)
                { sumCol(7, XStyle.TotalNum1, nb.Sum(x => x.Kg - x.ContentGross)); }
                else su.Text(sr, 7, "-", XStyle.TotalText);
                // Pieces use the whole-number format only when every package's count is whole.
                sumCol(9, l.Packages.All(x => x.Pieces == decimal.Truncate(x.Pieces)) ? XStyle.TotalNum0 : XStyle.TotalNum2, (double)l.Packages.Sum(x => x.Pieces));
            }
            su.Height(sr, 16);

            // One row per part and the package it went into, sorted by part.
            var parts2 = book.Add(L("palShParts"));
            // The heading stays frozen, and a filter sits on it.
            parts2.FreezeRows = 1; parts2.AutoFilter = true;
            parts2.TitleRowsFrom = 1; parts2.TitleRowsTo = 1;
            parts2.Footer = su.Footer;
            var ph = new[] { L("palColPart"), L("palColName"), L("palColPkg"), L("palColQty"), L("palColLineQty"), L("palColUnit"), L("palColNetU"), L("palColGrossU"), L("palColItem") };
            var pw = new double[] { 16, 34, 9, 8, 9, 6, 9, 9, 6 };
            for (int c = 0; c < ph.Length; c++) { parts2.Text(1, c + 1, ph[c], HeadFor(ph[c], pw[c])); parts2.Width(c + 1, pw[c]); }
            parts2.Height(1, 30);
            // Built pallet keys, so their shares show the key instead of a number.
            var builtKeys = new HashSet<string>(l.Packages.Where(p => p.Built).Select(p => p.Key));
            // One row per share of a line. Rows sort by part ignoring case, then numbered and
            // other packages before built ones. Then they sort by number, with unnumbered last,
            // and finally by source row.
            var lineShares = l.Lines.SelectMany(ln => ln.Shares.Select(s => new { Ln = ln, S = s, No = noOf.ContainsKey(s.Key) ? noOf[s.Key] : 0,
                B = builtKeys.Contains(s.Key) }))
                               .OrderBy(x => x.Ln.Part, StringComparer.OrdinalIgnoreCase)
                               .ThenBy(x => x.B ? 1 : 0).ThenBy(x => x.No == 0 ? int.MaxValue : x.No).ThenBy(x => x.Ln.Row).ToList();
            int r2 = 2;
            foreach (var x in lineShares)
            {
                parts2.Text(r2, 1, x.Ln.Part, XStyle.Boxed); parts2.Text(r2, 2, x.Ln.Name, XStyle.Boxed);
                // The package cell follows the same rule as the summary sheet.
                if (x.B) parts2.Text(r2, 3, x.S.Key, XStyle.Boxed);
                else if (x.No > 0) parts2.Num(r2, 3, x.No, XStyle.Num0);
                else parts2.Text(r2, 3, "-", XStyle.Boxed);
                // Column 4 is the share in this package, and column 5 is the whole line's
                // quantity.
                parts2.Num(r2, 4, (double)x.S.Qty, QtyStyle(x.S.Qty));
                parts2.Num(r2, 5, (double)x.Ln.Qty, QtyStyle(x.Ln.Qty));
                parts2.Text(r2, 6, x.Ln.Unit, XStyle.Boxed);
                if (!double.IsNaN(x.Ln.NetU)) parts2.Num(r2, 7, x.Ln.NetU, KgStyle(x.Ln.NetU)); else parts2.Style(r2, 7, XStyle.Boxed);
                if (!double.IsNaN(x.Ln.GrossU)) parts2.Num(r2, 8, x.Ln.GrossU, KgStyle(x.Ln.GrossU)); else parts2.Style(r2, 8, XStyle.Boxed);
                parts2.Text(r2, 9, x.Ln.Item, XStyle.Boxed);
                r2++;
            }

            // Every finding, in the words of the check.
            var chk = book.Add(L("palShChecks"));
            // Each check gets one wrapped row.
            chk.Landscape = true;
            chk.FreezeRows = 1; chk.TitleRowsFrom = 1; chk.TitleRowsTo = 1;
            chk.Footer = su.Footer;
            var chkHeads = new[] { L("palColLevel"), L("palColCode"), L("palColPkg"), L("palColWhere"), L("palColMsg") };
            var chkWidths = new double[] { 12, 7, 10, 22, 93 };
            for (int c = 0; c < chkHeads.Length; c++) { chk.Text(1, c + 1, chkHeads[c], HeadFor(chkHeads[c], chkWidths[c])); chk.Width(c + 1, chkWidths[c]); }
            chk.Height(1, 18);
            int cr = 2;
            // Packing order within a level, so the same pallet prints the same report.
            var place = new Dictionary<string, int>();
            // Package position in the packing order, used to rank checks.
            for (int i = 0; i < l.Packages.Count; i++) place[l.Packages[i].Key] = i;
            // Checks about neither a package nor a line rank -1, so they come first. A key not
            // found among the packages ranks last.
            Func<PalCheck, int> rank = c => c.Package != "" || c.Line != null
                ? (place.TryGetValue(c.Package, out var q) ? q : int.MaxValue) : -1;
            // Level B first, then packing order, then warnings before other levels, then by source
            // row.
            var ordered = l.Checks.OrderBy(c => c.Level == "B" ? 0 : 1)
                               .ThenBy(rank)
                               .ThenBy(c => c.Level == "W" ? 0 : 1)
                               .ThenBy(c => c.Line != null ? c.Line.Row : 0).ToList();
            foreach (var c in ordered)
            {
                string msg = Message(lang, c);
                // A line check names the other packages holding the line, or its single package. A
                // package check names the package.
                string whr = c.Line == null ? c.Package :
                    (c.Line.Shares.Count > 1 ? (l.Built != null ? Where(c.Line, null, 0, 0) : Others(Runs(c.Line), 0))
                     : (c.Line.Shares.Count == 1 ? c.Line.Shares[0].Key : ""));
                // The same nowhere every other sheet writes it - "0" reads as a zero.
                string wherePlace = c.Line != null ? c.Line.Ref + " / " + c.Line.Part : "";
                // The no-case key prints as words, as on the other sheets.
                if (whr == "0") whr = L("palNoCaseShort");
                chk.Text(cr, 1, L("palLvl" + c.Level), XStyle.Wrap);
                chk.Text(cr, 2, c.Code, XStyle.Wrap);
                chk.Text(cr, 3, whr, XStyle.Wrap);
                chk.Text(cr, 4, wherePlace, XStyle.Wrap);
                chk.Text(cr, 5, msg, XStyle.Wrap);
                // Row height comes from the wrapped width of each column.
                chk.Height(cr, 13 * Math.Max(LinesIn(msg, chkWidths[4]), Math.Max(WordLines(whr, chkWidths[2]), WordLines(wherePlace, chkWidths[3]))) + 3);
                cr++;
            }
            // The Load sheet comes last. The book opens on the package sheet.
            if (load != null) Loading(book, l, lang, load, file);
            book.ActiveSheet = 0;
            return book;
        }
        #endregion

        #region One-carton blocks

        /// <summary>
        /// A loaded package gives container, step, wall and place, with a theory note when the
        /// moment is "b". Otherwise it gives the reason it was left out. Null means neither
        /// applies, and the caller then prints the source line.
        /// </summary>
        internal static string LoadLine(string lang, PalBookLoad load, PalPackage p, string date)
        {
            var o = load.Outcome;
            var done = o.Find(p.Key);
            string printed = PalText.F(lang, "palPrinted", new object[] { date });
            if (done != null)
            {
                var plan = o.PlanOf(p.Key);
                var s = PalText.F(lang, "palLoadRow", new object[] { plan.BoxNo, plan.Box.Code, done.Step,
                                                         done.WallNo, PalReport.Place(lang, plan, done) });
                return s + (load.Moment == "b" ? " (" + PalText.In(lang, "palTheoryShort") + ")" : "")
                        + " · " + printed;
            }
            var why = p.OutWhy(lang) ?? LeftWhy(lang, load, p.Key);
            if (why != null) return PalText.F(lang, "palNotLoaded", new object[] { why }) + " · " + printed;
            return null;
        }

        // What the operator entered for a package, for the cells that would otherwise only say
        // what was observed.
        static string TypedBy(string lang, PalPackage p, params string[] fields)
        {
            // The first of the given fields the operator typed decides the text, in the order the
            // fields are passed.
            if (p.Typed == null) return "";
            foreach (var f in fields)
            {
                PalJournalRow r;
                if (p.Typed.TryGetValue(f, out r)) return PalReport.By(lang, "palTyped", r);
            }
            return "";
        }

        // Why the longest-stack pass dropped a package, worded for the package.
        static string LeftWhy(string lang, PalBookLoad load, string key)
        {
            // Null when the package is not among those left. A left package with no recorded
            // reason is given "stack".
            var u = load.Outcome.Left.FirstOrDefault(x => x.Key == key);
            if (u == null) return null;
            string why;
            if (!load.Outcome.Why.TryGetValue(u, out why)) why = "stack";
            return PalText.In(lang, "palLeft_" + why);
        }
        #endregion

        #region Primitives

        // Every position, grouped by the package it is in, in line order within a group.
        static Dictionary<string, List<Item>> Contents(PalList l)
        {
            // Every package gets a list, even an empty one. Shares to keys that are not packages
            // are dropped. Lines are walked in their order, so each list keeps line order.
            var r = l.Packages.ToDictionary(p => p.Key, p => new List<Item>());
            foreach (var ln in l.Lines)
            {
                foreach (var s in ln.Shares)
                {
                    List<Item> box;
                    if (r.TryGetValue(s.Key, out box)) box.Add(new Item { Line = ln, Qty = s.Qty, Share = s });
                }
            }
            return r;
        }

        static string Cut(string s, int n)
        {
            // A longer text keeps n - 1 characters, trailing spaces removed, plus an ellipsis, so
            // the result is never longer than n. "Gearbox housing" with n = 8 gives "Gearbox…".
            // Null becomes empty.
            s = s ?? ""; return s.Length <= n ? s : s.Substring(0, n - 1).TrimEnd() + "…";
        }

        // Cut further, two characters at a time, until the text fits the column.
        static string CutTo(string s, int n, double width)
        {
            // Steps 40, 38, 36 and so on while the text is still too wide, stopping at 8 whatever
            // the width.
            string r = Cut(s, n);
            double room = (width - 1) * Shrink8;
            while (n > 8 && Chars(r, false) > room)
            {
                n -= 2;
                r = Cut(s, n);
            }
            return r;
        }

        // The file on the left, the page count on the right, inside the header/footer length limit.
        internal static string FooterOf(string file, string pageWord)
        {
            // & starts a code in Excel headers and footers, so literal ampersands are doubled. &L
            // and &R place the parts, and &P and &N are page and page count.
            string right = "&R" + pageWord.Replace("&", "&&") + " &P / &N";
            string left = (file ?? "").Replace("&", "&&");
            int room = 253 - right.Length;
            if (left.Length > room)
            {
                // One character is kept free for the ellipsis.
                left = left.Substring(0, Math.Max(0, room - 1));
                int amps = 0;
                while (amps < left.Length && left[left.Length - 1 - amps] == '&') amps++;
                // An odd count of trailing ampersands means the cut split a doubled one. The stray
                // one is dropped so no lone & remains.
                if (amps % 2 == 1) left = left.Substring(0, left.Length - 1);
                left += "…";
            }
            return "&L" + left + right;
        }

        // Distinct parts (or names, where there is no part number) among the items.
        static int Refs(IEnumerable<Item> items)
        {
            // The P and N prefixes keep a part number and a name with the same text apart. Lines
            // with neither are not counted.
            return items.Select(x => x.Line.Part != "" ? "P" + x.Line.Part : x.Line.Name != "" ? "N" + x.Line.Name : "")
                        .Where(k => k != "")
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .Count();
        }

        // A heading whose longest word does not fit its column is shrunk to fit.
        static XStyle HeadFor(string title, double width)
        {
            // Heading words are measured bold. Any one word too wide selects the shrinking style.
            foreach (var word in (title ?? "").Split(' '))
                if (Chars(word, true) > width - 1) return XStyle.HeadFit;
            return XStyle.Head;
        }

        // Width of the text in digit widths of the body font.
        internal static double Chars(string s, bool bold)
        {
            // Empty or null measures zero.
            if (string.IsNullOrEmpty(s)) return 0;
            // Long text is measured in chunks of MaxBreaks characters, and the widths are added
            // up.
            if (s.Length > MaxBreaks)
            {
                double sum = 0;
                for (int i = 0; i < s.Length; i += MaxBreaks)
                    sum += Chars(s.Substring(i, Math.Min(MaxBreaks, s.Length - i)), bold);
                return sum;
            }
            try
            {
                if (headFont == null)
                {
                    // Fonts and the digit width are set once and shared by every later call.
                    // digitPx is at least 1, so the division below cannot be by zero.
                    headFont = new Font("Arial", 10f, FontStyle.Bold);
                    digitFont = new Font("Arial", 10f);
                    digitPx = Math.Max(1, TextRenderer.MeasureText("0000000000", digitFont, Size.Empty, TextFormatFlags.NoPadding).Width / 10.0);
                }
                return TextRenderer.MeasureText(s, bold ? headFont : digitFont, Size.Empty,
                                                TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width / digitPx;
            }
            catch (Exception)
            {
                // If measuring fails, 1.2 digit widths per character is assumed.
                return s.Length * 1.2;
            }
        }

        static int LinesIn(string s, double width)
        {
            // Adds an 8% margin and divides by the room. A column 14 wide with text 30 wide gives
            // 32.4 / 13, rounded up to 3 lines. The result is never below 1.
            return Math.Max(1, (int)Math.Ceiling(Chars(s, false) * 1.08 / Math.Max(1, width - 1)));
        }

        // Lines the text takes when wrapped at word boundaries.
        static int WordLines(string s, double width)
        {
            // 0.55 is the width allowed for a space. A word that does not fit moves to a new line,
            // and a word wider than the room spills over further lines.
            double room = Math.Max(1, width - 1);
            double used = 0;
            int lines = 1;
            foreach (var word in (s ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                double wide = Chars(word, false) * 1.08;
                if (used > 0 && used + 0.55 + wide > room)
                {
                    lines++;
                    used = 0;
                }
                used += (used > 0 ? 0.55 : 0) + wide;
                while (used > room)
                {
                    lines++;
                    used -= room;
                }
            }
            // Never fewer lines than the plain width estimate gives.
            return Math.Max(lines, LinesIn(s, width));
        }

        static XStyle QtyStyle(decimal q)
        {
            // Whole quantities print without decimals, and any fraction prints with two.
            return q == decimal.Truncate(q) ? XStyle.Num0 : XStyle.Num2;
        }

        static XStyle KgStyle(double v)
        {
            // Two decimals when the value has at most two, so 0.25 gives Num2 and 0.125 gives
            // Num3.
            return Math.Abs(v * 100 - Math.Round(v * 100)) < 1e-6 ? XStyle.Num2 : XStyle.Num3;
        }

        static string KindText(string lang, PalPackage p)
        {
            // A built pallet names its pallet. Other kinds come from text keys, marked when the
            // kind was deduced.
            if (p.Built && p.Kind == "pallet") return PalText.F(lang, "palBuiltKind", new object[] { p.Pallet });
            string kind = PalText.In(lang, "palKind_" + p.Kind);
            return p.KindDeduced ? PalText.F(lang, "palDeduced", new object[] { kind }) : kind;
        }

        static string Dims(string lang, PalPackage p)
        {
            // The stored sizes are divided by ten for the centimetres printed, with at most one
            // decimal, so 1205 prints 120.5.
            if (p.L <= 0) return "";
            return PalText.N(lang, p.L / 10.0, "0.#") + " × " + PalText.N(lang, p.W / 10.0, "0.#") + " × " + PalText.N(lang, p.H / 10.0, "0.#");
        }

        /// <summary>
        /// Others with the excluded range narrowed to one package.
        /// </summary>
        internal static string Others(List<int[]> runs, int self) { return Others(runs, self, self); }

        // The numbered packages of the runs other than a..b: the first three spans, then a count of the rest.
        internal static string Others(List<int[]> runs, int a, int b)
        {
            // A run overlapping a..b is split into the parts before and after it, and empty parts
            // are skipped. With runs 1-3 and 5-9 and a = b = 6, this gives "1-3, 5, 7-9". A
            // further run 12-14 would add " +3".
            var shown = new List<string>();
            int more = 0;
            foreach (var run in runs)
            {
                var spans = run[0] <= b && a <= run[1]
                    ? new[] { new[] { run[0], Math.Min(run[1], a - 1) }, new[] { Math.Max(run[0], b + 1), run[1] } }
                    : new[] { run };
                foreach (var span in spans)
                {
                    if (span[0] > span[1]) continue;
                    if (shown.Count < 3)
                        shown.Add(span[0] == span[1]
                            ? span[0].ToString(CultureInfo.InvariantCulture)
                            : span[0].ToString(CultureInfo.InvariantCulture) + "-" + span[1].ToString(CultureInfo.InvariantCulture));
                    else
                        more += span[1] - span[0] + 1;
                }
            }
            return string.Join(", ", shown.ToArray()) + (more > 0 ? " +" + more.ToString(CultureInfo.InvariantCulture) : "");
        }

        // The numbered packages a line is shared into, as runs of consecutive numbers.
        static List<int[]> Runs(PalLine ln)
        {
            // Only keys that parse as plain positive integers count. NumberStyles.None allows no
            // sign, spaces or separators.
            var nos = new List<int>();
            foreach (var s in ln.Shares)
            {
                int n;
                if (int.TryParse(s.Key, NumberStyles.None, CultureInfo.InvariantCulture, out n) && n > 0) nos.Add(n);
            }
            nos.Sort();
            var runs = new List<int[]>();
            // Sorted, distinct numbers merge into runs, so 3, 4, 5 and 8 give [3,5] and [8,8].
            foreach (int n in nos.Distinct())
            {
                if (runs.Count > 0 && runs[runs.Count - 1][1] == n - 1) runs[runs.Count - 1][1] = n;
                else runs.Add(new[] { n, n });
            }
            return runs;
        }

        // Other packages holding the line: the numbered runs, then up to three built keys.
        internal static string Where(PalLine ln, string self, int a, int b)
        {
            // The numbered runs outside a..b come first. The built keys other than self follow:
            // the first three by name, then a count of the rest.
            string rest = Others(Runs(ln), a, b);
            var first = ln.Shares.Where(s => PalCorr.BuiltKey(s.Key) && s.Key != self).Select(s => s.Key).Distinct().ToList();
            string with = string.Join(", ", first.Take(3).ToArray()) + (first.Count > 3 ? " +" + (first.Count - 3).ToString(CultureInfo.InvariantCulture) : "");
            return rest != "" && with != ""
                ? rest + ", " + with
                : rest + with;
        }

        // The checks that concern each package, by its key.
        static Dictionary<string, List<PalCheck>> ChecksOf(PalList l)
        {
            // A line check goes once to each package holding the line, and a package check goes to
            // its key. Keys that are not packages are dropped.
            var r = l.Packages.ToDictionary(p => p.Key, p => new List<PalCheck>());
            foreach (var c in l.Checks)
            {
                var whose = c.Line != null ? c.Line.Shares.Select(s => s.Key).Distinct() : new[] { c.Package };
                foreach (var k in whose) { List<PalCheck> box; if (r.TryGetValue(k, out box)) box.Add(c); }
            }
            return r;
        }

        public static string Message(string lang, PalCheck c)
        {
            // The text key joins the check code and its variant, and the check's arguments fill
            // it.
            return PalText.F(lang, "palC_" + c.Code + c.Variant, c.Args);
        }

        // The loading order sheet: one block per container, boxes in step order, then what
        // secures them, the decisions taken and what was left out.
        static void Loading(XlsxBook book, PalList l, string lang, PalBookLoad load, string file)
        {
            // Rows are written top down from r, with one heading per container. Each container has
            // its steps, then its securing notes.
            Func<string, string> L = k => PalText.In(lang, k);
            var o = load.Outcome;
            var ws = book.Add(L("palShLoad"));
            ws.Landscape = true;
            ws.Footer = FooterOf(file, L("palColPage"));
            var wid = new double[] { 7, 6, 8, 24, 40, 12, 18, 9, 26 };
            for (int i = 0; i < wid.Length; i++) ws.Width(i + 1, wid[i]);
            var heads = new[] { L("palP_ColStep"), L("palP_ColRow"), L("palP_ColPkg"), L("palP_ColKind"), L("palP_ColPlace"),
                                    L("palP_ColFrom"), L("palP_ColDims"), L("palP_ColKg"), L("palP_ColNotes") };
            int r = 1;
            // Moment "b" marks the order as theory in the title and adds a note row.
            ws.Text(r, 1, L("palP_Order") + (load.Moment == "b" ? " - " + L("palTheoryShort") : ""), XStyle.Title16);
            ws.Merge(r, 1, r, 9); ws.Height(r, 24); r++;
            if (load.Moment == "b") { ws.Text(r, 1, L("palResTheory"), XStyle.Note); ws.Merge(r, 1, r, 9); ws.Height(r, 15); r++; }
            var byKey = new Dictionary<string, PalPackage>();
            foreach (var p in l.Packages) byKey[p.Key] = p;
            // The container heading carries its start number, the starts done, and the seed.
            foreach (var plan in o.Plans)
            {
                r++;
                ws.Text(r, 1, L("palContainer") + " " + plan.BoxNo + " (" + plan.Box.Code + ") · "
                              + PalText.F(lang, "palStart", new object[] { plan.StartNo, plan.StartsDone,
                                                         plan.Seed.ToString(CultureInfo.InvariantCulture) }), XStyle.Bold11);
                ws.Merge(r, 1, r, 9); ws.Height(r, 18); r++;
                for (int c = 0; c < heads.Length; c++) ws.Text(r, c + 1, heads[c], HeadFor(heads[c], wid[c]));
                ws.Height(r, 30);
                // The first container's heading row becomes the title row range.
                if (ws.TitleRowsFrom == 0) { ws.TitleRowsFrom = r; ws.TitleRowsTo = r; }
                r++;
                // Boxes are listed in step order. A box whose key is not a package gets an empty
                // kind.
                foreach (var pl in plan.P.OrderBy(q => q.Step))
                {
                    PalPackage p; byKey.TryGetValue(pl.U.Key, out p);
                    // Keys that parse as plain positive numbers print as numbers. Others print as
                    // text.
                    int n; var numbered = int.TryParse(pl.U.Key, NumberStyles.None, CultureInfo.InvariantCulture, out n);
                    ws.Num(r, 1, pl.Step, XStyle.Num0);
                    ws.Num(r, 2, pl.WallNo, XStyle.Num0);
                    if (numbered) ws.Num(r, 3, n, XStyle.Num0); else ws.Text(r, 3, pl.U.Key, XStyle.Boxed);
                    var kind = p != null ? KindText(lang, p) : "";
                    var where = PalReport.Place(lang, plan, pl);
                    var flags = new List<string>();
                    if (pl.U.Est) flags.Add(L("palP_Est"));
                    if (pl.U.Relax) flags.Add(PalReport.RelaxNote(lang, load.Acc, pl.U.Key, load.Moment));
                    var notes = string.Join(" · ", flags.ToArray());
                    Func<string, double, int> linesOf = (t, cw) => Chars(t, false) * 1.08 > cw - 1 ? LinesIn(t, cw) : 1;
                    int l1 = linesOf(kind, wid[3]), l2 = linesOf(where, wid[4]), l3 = linesOf(notes, wid[8]);
                    ws.Text(r, 4, kind, l1 > 1 ? XStyle.TextRedWrap : XStyle.Wrap);
                    ws.Text(r, 5, where, l2 > 1 ? XStyle.TextRedWrap : XStyle.Wrap);
                    // The position is divided by 1000 and shown with two decimals.
                    ws.Num(r, 6, pl.X / 1000.0, XStyle.Num2);
                    ws.Text(r, 7, PalText.N(lang, pl.U.L / 10.0, "0.#") + " × " + PalText.N(lang, pl.U.W / 10.0, "0.#") + " × " + PalText.N(lang, pl.U.H / 10.0, "0.#"), XStyle.Boxed);
                    ws.Num(r, 8, pl.U.Kg, XStyle.Num1);
                    ws.Text(r, 9, notes, l3 > 1 ? XStyle.TextRedWrap : XStyle.Wrap);
                    int worst = Math.Max(l1, Math.Max(l2, l3));
                    // The row grows to 13 points per line of its tallest wrapped cell, plus 2.
                    ws.Height(r, worst > 1 ? 13 * worst + 2 : 15);
                    r++;
                }
                r++;
                ws.Text(r, 1, L("palP_Secure"), XStyle.Bold11); ws.Merge(r, 1, r, 9); ws.Height(r, 18); r++;
                foreach (var c in plan.Secure)
                {
                    string t = "• " + PalReport.Secure(lang, c);
                    ws.Text(r, 1, t, XStyle.Wrap);
                    ws.Merge(r, 1, r, 9);
                    // Bullet rows span all nine columns, so their height uses the summed widths.
                    ws.Height(r, 13 * LinesIn(t, wid.Sum()) + 3);
                    r++;
                }
            }
            // Decisions come from the include entries typed for packages set apart.
            var dec = PalReport.Decisions(lang, load.Acc, l.Packages.Where(p => p.Apart && p.Typed != null && p.Typed.ContainsKey("include")).Select(p => p.Typed["include"]));
            if (dec.Count > 0)
            {
                r++;
                ws.Text(r, 1, L("palP_Dec"), XStyle.Bold11); ws.Merge(r, 1, r, 9); ws.Height(r, 18); r++;
                foreach (var d in dec) { var t = "• " + d; ws.Text(r, 1, t, XStyle.Wrap); ws.Merge(r, 1, r, 9); ws.Height(r, 13 * LinesIn(t, wid.Sum()) + 3); r++; }
            }
            if (o.Left.Count > 0)
            {
                r++;
                ws.Text(r, 1, L("palP_Left"), XStyle.Bold11); ws.Merge(r, 1, r, 9); ws.Height(r, 18); r++;
                // Packages left out, in their Ord order. A missing reason reads as "stack", as in
                // LeftWhy.
                foreach (var u in o.Left.OrderBy(q => q.Ord))
                {
                    string why; if (!o.Why.TryGetValue(u, out why)) why = "stack";
                    ws.Text(r, 1, PalText.F(lang, "palResLeft", new object[] { u.Key, PalText.N(lang, u.Kg, "#,##0"), L("palLeft_" + why) }), XStyle.Plain);
                    ws.Merge(r, 1, r, 9); ws.Height(r, 15); r++;
                }
            }
        }
        #endregion

        #region Carton blocks

        /// <summary>
        /// Blocks with no extra condition, as the screen and labels use it.
        /// </summary>
        internal static List<List<int>> Blocks(PalList l)
        {
            return Blocks(l, null);
        }

        // Consecutive numbered packages that are alike in every reported field form one block.
        internal static List<List<int>> Blocks(PalList l, Func<PalPackage, string> more)
        {
            var b = new List<List<int>>();
            // What each package holds and what the checks say of it, looked up once
            // rather than again for every row.
            var items = l.CartonList ? Contents(l) : null;
            var own = l.CartonList ? ChecksOf(l) : null;
            Func<PalPackage, string> full = p =>
            {
                // The signature covers kind, size, weight in round-trip form, each item's source
                // row and quantity, and the sorted check codes. It also covers the extra
                // condition, such as loaded or left out with its reason.
                var s = new StringBuilder(p.Kind + "|" + p.L + "x" + p.W + "x" + p.H + "|" + p.Kg.ToString("R", CultureInfo.InvariantCulture) + "|");
                foreach (var it in items[p.Key]) s.Append(it.Line.Row).Append(':').Append(it.Qty.ToString(CultureInfo.InvariantCulture)).Append(';');
                s.Append('|').Append(string.Join(" ", own[p.Key].Select(c => c.Code + c.Variant).OrderBy(c => c, StringComparer.Ordinal).ToArray()));
                if (more != null) s.Append('|').Append(more(p));
                return s.ToString();
            };
            string last = null;
            for (int i = 0; i < l.Packages.Count; i++)
            {
                var p = l.Packages[i];
                // A carton that was added by hand, typed by the operator, set apart or left out
                // is not part of any run of packages - it gets a page of its own.
                bool apart = p.Added || p.Apart || p.Out || p.Typed != null && p.Typed.Count > 0;
                // Only numbered, non-built packages with items on a carton list get a signature. A
                // null signature never merges.
                string sig = l.CartonList && p.No > 0 && !apart && !p.Built
                           && items[p.Key].Count > 0 ? full(p) : null;
                // A package joins the previous block when its signature matches and its number is
                // exactly one higher. So 4, 5 and 6 alike form one block, and a gap or change
                // starts a new one.
                if (sig != null && last == sig && l.Packages[i - 1].No == p.No - 1) b[b.Count - 1].Add(i);
                else b.Add(new List<int> { i });
                last = sig;
            }
            return b;
        }

        // The note that the page breaks ran out at this package.
        internal static string CapNote(string lang, string bookLang, PalPackage p)
        {
            // lang words the note, and bookLang names the sheet as the book labels it. Make passes
            // the same language for both.
            return PalText.F(lang, "palBreaksCap", new object[] {
                        p.No > 0 ? p.Key : PalText.In(lang, "palNoCase"),
                        PalText.In(bookLang, "palShSheets"), MaxBreaks });
        }

        // One string per run of consecutive rows, as a comma list inside a SUM().
        static List<string> Ranges(List<int> rows, string col)
        {
            // Rows 10, 11, 12 and 15 in column E give "E10:E12" and "E15:E15".
            var s = new List<string>();
            int i = 0;
            while (i < rows.Count)
            {
                int j = i;
                while (j + 1 < rows.Count && rows[j + 1] == rows[j] + 1) j++;
                s.Add(col + rows[i] + ":" + col + rows[j]);
                i = j + 1;
            }
            return s;
        }

        // null when the ranges would exceed the 255 arguments a SUM takes.
        internal static string SumOf(List<int> rows, string col)
        {
            // More than 255 ranges gives null, and the caller then writes a plain value.
            var rr = Ranges(rows, col);
            return rr.Count <= 255 ? "SUM(" + string.Join(",", rr.ToArray()) + ")" : null;
        }
        #endregion

        /// <summary>
        /// One share of a line as it sits in one package, with the quantity of that share.
        /// </summary>
        sealed class Item
        {
            public PalLine Line;
            public decimal Qty;
            public PalShare Share;
        }
    }
}
