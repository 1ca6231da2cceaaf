/*
 * Turns the text rows of a PDF into one sheet of cells and later checks a list read from that
 * sheet. Sheets splits each text row into pieces, derives column bands from the pieces of lines
 * holding two or more numbers, assigns each piece a band, then merges lines into output rows with
 * a union-find driven by drawn boxes, operator continuity and vertical distance. When a grouping
 * stays ambiguous it sets error and returns no sheet. On success it fills a Grid whose lists run
 * parallel to the sheet's rows. Check must get that same Grid afterwards, and it sets the list's
 * Problem when the header or item area looks unreliable.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace ValroLor
{
    public static class PalPdfList
    {
        /// <summary>
        /// Near: two lines are neighbours only within 1.35 times the larger text size, e.g. sizes
        /// 10 and 9 allow a Y gap up to 13.5. Clear: between two candidates the nearer must be
        /// closer by a factor of 1.30, e.g. gaps 10 and 13 pick the first (10 × 1.3 = 13 ≤ 13),
        /// while gaps 10 and 12 are a tie.
        /// </summary>
        private const double Near = 1.35, Clear = 1.30;
        /// <summary>
        /// The lookahead refuses a following Latin letter, so "Total:" matches but "Totals" or
        /// "summary" do not. Matching pieces are left out of the figure columns, and Check skips
        /// figure rows whose first cell matches.
        /// </summary>
        private static readonly Regex TotalRx = new Regex(@"^\s*(?:grand\s*total|sub[\s-]*total|total|ttl|sum|合计|总计|小计)(?![A-Za-z])",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// Role keys whose mapped columns Check inspects for stray text between item rows.
        /// </summary>
        private static readonly string[] ItemRoles = { "item", "part", "name", "unit", "qty", "qtyctn", "qtytotal", "ctns", "case", "caseto", "plt", "dims" };

        /// <summary>
        /// Looks for the five-byte "%PDF-" marker at any start within the first 1024 bytes; the i +
        /// 4 &lt; got bound keeps every byte read inside what was actually read.
        /// </summary>
        internal static bool IsPdf(byte[] head, int got)
        {
            for (int i = 0; i + 4 < got && i < 1024; i++)
                if (head[i] == '%' && head[i + 1] == 'P' && head[i + 2] == 'D' && head[i + 3] == 'F' && head[i + 4] == '-') return true;
            return false;
        }

        private static string Unsure(string name, string why) { return L.F("palPdfUnsure", name, why); }

        /// <summary>
        /// Null becomes empty and tabs become spaces; anything over 60 characters is cut to 59 plus
        /// an ellipsis, so the result never exceeds 60.
        /// </summary>
        private static string Quote(string s)
        {
            s = (s ?? "").Replace('\t', ' ').Trim();
            return s.Length <= 60 ? s : s.Substring(0, 59) + "…";
        }

        /// <summary>
        /// Four coordinates, each within 0.05; a null box never matches, not even another null.
        /// </summary>
        private static bool SameBox(double[] a, double[] b)
        {
            if (a == null || b == null) return false;
            for (int i = 0; i < 4; i++) if (Math.Abs(a[i] - b[i]) > 0.05) return false;
            return true;
        }

        /// <summary>
        /// Returns either an empty list with error set and grid null, or one sheet named "PDF" with
        /// grid holding one entry per sheet row.
        /// </summary>
        public static List<Xlsx.SheetRows> Sheets(string path, out string error, out Grid grid)
        {
            error = ""; grid = null;
            var sheets = new List<Xlsx.SheetRows>();
            string name = Path.GetFileName(path);

            bool flag, locked, big;
            List<PdfRow> rows = PdfText.Rows(path, out flag, out locked, out big);
            // Each refusal returns before any grouping, so callers must test error before using
            // grid.
            if (locked) { error = L.F("palPdfLocked", name); return sheets; }
            if (big) { error = Unsure(name, L.T("palPdfWhyBig")); return sheets; }
            if (rows.Count == 0) { error = L.F("palPdfNoText", name); return sheets; }
            // A word at a negative coordinate stops here.
            if (rows.Any(r => r.Words.Any(w => w.X2 < -2 || w.X < -2)))
            { error = Unsure(name, L.T("palPdfWhyCut")); return sheets; }

            // Whether the file writes a character at a time: decided by which
            // operator pairing most longer words and close neighbours use.
            int own = 0, total = 0, offby = 0, offd = 0;
            // Counts two signals: multi-character words whose start and end operators differ, and
            // near-touching neighbours (gap under half the text size) whose operators do not
            // continue. If either happens in a majority, e.g. 10 of 15 long words, the file is
            // treated as placing characters one at a time.
            foreach (PdfRow r in rows)
                for (int i = 0; i < r.Words.Count; i++)
                {
                    var w = r.Words[i];
                    if (w.Text.Length >= 2) { total++; if (w.Op1 != w.Op2) own++; }
                    if (i > 0 && w.X - r.Words[i - 1].X2 < 0.5 * Math.Max(1, r.Size))
                    { offby++; if (w.Op1 != r.Words[i - 1].Op2) offd++; }
                }
            bool perGlyph = (total > 0 && own * 2 > total) || (offby > 0 && offd * 2 > offby);

            // Pieces: runs of words on one line, parted by a wide gap or where
            // the operators part.
            var lines = new List<Ln>();
            foreach (PdfRow row in rows)
            {
                // Size is floored at 1 so that the gap thresholds below never drop to zero.
                Ln ln = new Ln { R = row, Y = row.Y, Size = Math.Max(1, row.Size) };
                Piece piece = null; PdfWord prev = null;
                foreach (PdfWord w in row.Words)
                {
                    double gap = prev == null ? 0 : w.X - prev.X2;
                    // A gap of at least the text size always splits. Below that, per-glyph files
                    // split at 0.55 × size (size 10: a gap of 6 splits), and other files split
                    // where the next word does not start at the operator the previous one ended
                    // on.
                    bool separate = piece == null || gap >= ln.Size
                        || (perGlyph ? gap >= 0.55 * ln.Size : w.Op1 != prev.Op2);
                    if (separate)
                    {
                        piece = new Piece { X = w.X, X2 = w.X2 };
                        ln.Pieces.Add(piece);
                    }
                    piece.Words.Add(w);
                    piece.X = Math.Min(piece.X, w.X);
                    piece.X2 = Math.Max(piece.X2, w.X2);
                    // Piece text joins its words with single spaces, whatever the actual gap.
                    piece.Text = piece.Text == "" ? w.Text : piece.Text + " " + w.Text;
                    prev = w;
                }
                if (ln.Pieces.Count == 0) continue;
                foreach (Piece p in ln.Pieces)
                {
                    // A piece keeps a box only when every word shares the first word's clip
                    // rectangle; mixed or missing clips leave Box null.
                    p.Op1 = p.Words.Min(x => x.Op1);
                    p.Op2 = p.Words.Max(x => x.Op2);
                    double[] cur = p.Words[0].Clip;
                    p.Box = cur != null && p.Words.All(x => SameBox(x.Clip, cur)) ? cur : null;
                }
                // A piece whose operators overlap another piece's is not its own.
                foreach (Piece p in ln.Pieces)
                    p.Own = !ln.Pieces.Any(q => q != p && q.Op1 <= p.Op2 && p.Op1 <= q.Op2);
                // First and Last are the pieces written earliest and latest, which Same uses to
                // recognise ordinary line-to-line reading order.
                ln.First = ln.Pieces.OrderBy(p => p.Op1).First();
                ln.Last = ln.Pieces.OrderBy(p => p.Op2).Last();
                // A line counts as a figure line when two or more of its pieces read as numbers.
                ln.Figures = ln.Pieces.Count(p => PalNum.Read(p.Text).Ok) >= 2;
                lines.Add(ln);
            }

            // Figure-line pieces, minus total labels, form the anchors; their overlapping spans
            // are merged into the figure columns.
            var anchors = lines.Where(x => x.Figures).SelectMany(x => x.Pieces)
                .Where(p => !TotalRx.IsMatch(p.Text)).ToList();
            List<double[]> cols = Union(anchors.Select(p => new[] { p.X, p.X2 }));
            // A piece further than the text height from every figure column
            // adds a column of its own.
            var extra = new List<double[]>();
            // With no figure columns, Dist returns double.MaxValue, so every piece then becomes an
            // extra column.
            foreach (Ln ln in lines)
                foreach (Piece p in ln.Pieces)
                    if (Dist(cols, p.X, p.X2) > ln.Size) extra.Add(new[] { p.X, p.X2 });
            // Extra spans are merged only among themselves, then sorted together with the figure
            // columns into the final bands.
            List<double[]> banded = cols.OrderBy(c => c[0]).Concat(Union(extra)).OrderBy(c => c[0]).ToList();
            if (banded.Count == 0) { error = L.F("palPdfNoText", name); return sheets; }

            // Median text height of the figure lines.
            List<double> sizes = lines.Where(x => x.Figures).Select(x => x.Size).OrderBy(x => x).ToList();
            // Median taken from the sorted sizes (upper middle on even counts); 10 is used when no
            // figure line exists. It sets the alignment tolerance to a tenth of that.
            double size = sizes.Count > 0 ? sizes[sizes.Count / 2] : 10;
            var kind = new char[banded.Count];
            for (int i = 0; i < banded.Count; i++)
            {
                double c0 = banded[i][0], c1 = banded[i][1];
                kind[i] = Kind(anchors.Where(p => p.X >= c0 - 0.01 && p.X2 <= c1 + 0.01).ToList(), 0.1 * size);
            }
            // A fresh null is passed each time, so Between ends up holding the piece's own text
            // only when Col found it nearly equidistant between two bands.
            foreach (Ln ln in lines) foreach (Piece p in ln.Pieces) { string between = null; p.Col = Col(banded, kind, p, ln.Size, ref between); p.Between = between; }

            // Text lines spanning two figure columns or more, or three columns.
            var rowText = new bool[lines.Count];
            var at = new HashSet<int>[lines.Count];
            for (int i = 0; i < lines.Count; i++)
            {
                // at holds the set of band indices each line touches; side and the guess ranking
                // read it later.
                at[i] = new HashSet<int>(lines[i].Pieces.Select(p => p.Col));
                foreach (Piece p in lines[i].Pieces)
                    if (!lines[i].Figures && cols.Count(c => Math.Min(p.X2, c[1]) - Math.Max(p.X, c[0]) > 0) >= 2) rowText[i] = true;
                if (!lines[i].Figures && at[i].Count >= 3) rowText[i] = true;
            }

            // Ends at lines.Count when no figure line exists.
            int firstFig = 0;
            while (firstFig < lines.Count && !lines[firstFig].Figures) firstFig++;
            // A wide line is a non-figure, row-text line made of one single piece.
            Func<int, bool> wide = i => !lines[i].Figures && rowText[i] && lines[i].Pieces.Count == 1;
            // Decides whether line i may join neighbour j. Joining a figure line needs i not to be
            // row text. Two non-wide lines may always join. A wide line never joins at or above
            // the first figure line. Two wide lines join. A mixed pair joins only when the
            // non-wide line is one piece whose left edge lies within 1 unit of the wide line's
            // first piece.
            Func<int, int, bool> sel = (i, j) =>
            {
                if (lines[j].Figures) return !rowText[i];
                bool wi = wide(i), wj = wide(j);
                if (!wi && !wj) return true;
                if (Math.Min(i, j) <= firstFig) return false;
                if (wi && wj) return true;
                int up = wi ? j : i, dn = wi ? i : j;
                return lines[up].Pieces.Count == 1 && Math.Abs(lines[up].Pieces[0].X - lines[dn].Pieces[0].X) <= 1;
            };
            // Union-find over line indices. link always makes the smaller index the root, so a
            // root is its group's topmost line. figRoot marks groups holding a figure line; nfRoot
            // marks groups holding a boxed line whose box has no figure line.
            var parent = Enumerable.Range(0, lines.Count).ToArray();
            var figRoot = lines.Select(x => x.Figures).ToArray();
            var noFig = new bool[lines.Count];
            var nfRoot = new bool[lines.Count];
            Func<int, int> find = null;
            Action<int, int> link = (a, b) =>
            {
                int x = find(a), y = find(b);
                if (x == y) return;
                int r = Math.Min(x, y), q = Math.Max(x, y);
                parent[q] = r; figRoot[r] |= figRoot[q]; nfRoot[r] |= nfRoot[q];
            };
            // Path splitting: each visited node is pointed at its grandparent, which keeps later
            // lookups short.
            find = i => { while (parent[i] != parent[parent[i]]) { int j = parent[i]; parent[i] = parent[parent[i]]; i = j; } return parent[i]; };
            // b is range-checked here, so callers may pass i - 1 or i + 1 at the edges; a must
            // already be valid.
            Func<int, int, bool> same = (a, b) => b >= 0 && b < lines.Count && lines[a].R.Page == lines[b].R.Page
                && Math.Abs(lines[a].Y - lines[b].Y) <= Near * Math.Max(lines[a].Size, lines[b].Size);
            // The page is shown 1-based.
            Func<int, string> lost = i => Unsure(name, L.F("palPdfWhyLost", lines[i].R.Page + 1, Quote(lines[i].R.Text)));

            // A drawn box ties the lines inside it to the one figure line it
            // holds; a box around several figure lines, or the whole page, ties
            // nothing.
            var pages = new Dictionary<int, List<int>>();
            // Line indices per page, in line order, for the box scan below.
            for (int i = 0; i < lines.Count; i++)
            {
                List<int> onPage;
                if (!pages.TryGetValue(lines[i].R.Page, out onPage)) pages[lines[i].R.Page] = onPage = new List<int>();
                onPage.Add(i);
            }
            // Keyed by page plus box coordinates rounded to 0.1. A value of -1 means the box holds
            // no figure line, k means it holds exactly figure line k, and -2 means it ties
            // nothing.
            var holder = new Dictionary<string, int>();
            var firstBox = new Dictionary<string, int>();
            bool multi = false;
            for (int i = 0; i < lines.Count; i++)
                foreach (Piece p in lines[i].Pieces)
                {
                    if (p.Box == null) continue;
                    string key = lines[i].R.Page + ":" + string.Join(":", p.Box.Select(v => v.ToString("0.0", CultureInfo.InvariantCulture)).ToArray());
                    int held;
                    if (!holder.TryGetValue(key, out held))
                    {
                        int figs = 0, inside = 0;
                        held = -1;
                        foreach (int k in pages[lines[i].R.Page])
                        {
                            double tol = 0.1 * lines[k].Size;
                            // Only the vertical extent is tested, with a tolerance of a tenth of
                            // each line's size; Box[1] is taken as the lower edge and Box[3] as
                            // the upper.
                            if (!(lines[k].Y < p.Box[1] - tol) && !(lines[k].Y > p.Box[3] + tol))
                            {
                                inside++;
                                if (lines[k].Figures) { figs++; held = k; }
                            }
                        }
                        // A box covering two figure lines, or every line of its page, behaves like
                        // no box at all.
                        if (figs >= 2 || inside == pages[lines[i].R.Page].Count) held = -2;
                        holder[key] = held;
                    }
                    p.Holds = held;
                    if (held == -2) continue;
                    int seenAt;
                    // All lines sharing a box join the first line seen with it. When one box spans
                    // different lines, multi is set, and weak operator splits then count in the
                    // pair pass.
                    if (firstBox.TryGetValue(key, out seenAt)) { if (seenAt != i) multi = true; link(i, seenAt); }
                    else firstBox[key] = i;
                    if (held >= 0) link(i, held);
                    else if (!lines[i].Figures) { noFig[i] = true; nfRoot[find(i)] = true; }
                }

            // Evidence from the pieces of two neighbouring lines in one column.
            var pairEv = new int[lines.Count];
            var stack = new int[lines.Count, 3];
            for (int i = 0; i + 1 < lines.Count; i++)
            {
                if (!same(i, i + 1)) continue;
                foreach (Piece a in lines[i].Pieces) foreach (Piece b in lines[i + 1].Pieces)
                    {
                        if (a.Col != b.Col) continue;
                        int ev = Same(lines[i], a, lines[i + 1], b, perGlyph);
                        // Operator continuity between inner pieces of stacked lines shows that the
                        // file writes wrapped cells continuously, so weak splits become
                        // meaningful.
                        if (ev == 2) multi = true;
                        if (ev > 0) stack[i, 0]++; else if (ev == -1) stack[i, 1]++; else if (ev == -2) stack[i, 2]++;
                        pairEv[i] = 1;
                    }
            }
            // pairEv is rewritten: -9 for no pair, 1 for join, -1 for split, 0 for no evidence. A
            // join and a split on the same line pair, e.g. one column sharing a box while another
            // differs, aborts with the lower line quoted.
            for (int i = 0; i < lines.Count; i++)
            {
                bool paired = pairEv[i] == 1;
                pairEv[i] = -9;
                if (!paired) continue;
                int op = stack[i, 0], une = stack[i, 1] + (multi ? stack[i, 2] : 0);
                if (op > 0 && une > 0) { error = lost(i + 1); return sheets; }
                pairEv[i] = op > 0 ? 1 : une > 0 ? -1 : 0;
                if (op > 0) link(i, i + 1);
            }

            // A text line joins the neighbour it sits closer to. Joins above the
            // first figure line made without pair evidence are marked as guesses.
            var guess = new bool[lines.Count];
            // Two figure groups never merge, and a figure group never merges with a group
            // containing a figure-free box; everything else may.
            Func<int, int, bool> canJoin = (a, b) =>
            {
                int x = find(a), y = find(b);
                return x == y || !(figRoot[x] && (figRoot[y] || nfRoot[y])) && !(nfRoot[x] && figRoot[y]);
            };
            // Adjacent text lines joined above the first figure line without pair evidence are
            // flagged as guesses for Check to report.
            Action<int, int> glueUp = (a, b) =>
            {
                if (!canJoin(a, b)) return;
                int up = Math.Min(a, b);
                if ((b - a == 1 || a - b == 1) && pairEv[up] == 0 && up < firstFig && !lines[a].Figures && !lines[b].Figures)
                    guess[a] = guess[b] = true;
                link(a, b);
            };
            // Each text line not yet in a figure group looks at its close neighbours. A clearly
            // nearer one wins; e.g. gaps 10 and 14 choose up, since 13 ≤ 14. On a near tie it
            // joins both text neighbours, or the text one when exactly one neighbour is a figure
            // line. Between two figure lines it stays alone.
            for (int i = 0; i < lines.Count; i++)
            {
                if (lines[i].Figures || figRoot[find(i)]) continue;
                bool up = i > 0 && pairEv[i - 1] != -1 && same(i, i - 1) && sel(i, i - 1) && canJoin(i, i - 1);
                bool dn = i + 1 < lines.Count && pairEv[i] != -1 && same(i, i + 1) && sel(i, i + 1) && canJoin(i, i + 1);
                if (up && dn)
                {
                    double r1 = lines[i - 1].Y - lines[i].Y, r2 = lines[i].Y - lines[i + 1].Y;
                    if (r1 * Clear <= r2) glueUp(i, i - 1);
                    else if (r2 * Clear <= r1) glueUp(i, i + 1);
                    else if (!lines[i - 1].Figures && !lines[i + 1].Figures) { glueUp(i, i - 1); glueUp(i, i + 1); }
                    else if (lines[i - 1].Figures != lines[i + 1].Figures) glueUp(i, lines[i - 1].Figures ? i + 1 : i - 1);
                }
                else if (up) glueUp(i, i - 1);
                else if (dn) glueUp(i, i + 1);
            }

            // Sorted by root, so groups come out in line order, each list ascending.
            Func<SortedDictionary<int, List<int>>> groupsOf = () =>
            {
                var byRoot = new SortedDictionary<int, List<int>>();
                for (int i = 0; i < lines.Count; i++)
                {
                    int root = find(i);
                    List<int> list;
                    if (!byRoot.TryGetValue(root, out list)) byRoot[root] = list = new List<int>();
                    list.Add(i);
                }
                return byRoot;
            };
            // Returns -1 when only the upper line reaches every one of the group's bands, 1 when
            // only the lower does, and 0 when both or neither do.
            Func<int, int, IEnumerable<int>, int> side = (up, dn, cs) =>
            {
                bool inUp = cs.All(c => at[up].Contains(c)), inDn = cs.All(c => at[dn].Contains(c));
                return inUp == inDn ? 0 : inUp ? -1 : 1;
            };

            // A group of plain text lines between figure lines joins the nearer
            // one; on a tie, the one whose columns it shares.
            foreach (List<int> g in groupsOf().Values)
            {
                int upi = g.Min(), dni = g.Max();
                if (!g.All(i => !lines[i].Figures && !rowText[i] && !noFig[i])) continue;
                bool above = upi > 0 && lines[upi - 1].Figures && pairEv[upi - 1] != -1 && same(upi, upi - 1);
                bool below = dni + 1 < lines.Count && lines[dni + 1].Figures && pairEv[dni] != -1 && same(dni, dni + 1);
                if (above && below)
                {
                    double r1 = lines[upi - 1].Y - lines[upi].Y, r2 = lines[dni].Y - lines[dni + 1].Y;
                    int ret = r1 * Clear <= r2 ? -1 : r2 * Clear <= r1 ? 1 : side(upi - 1, dni + 1, g.SelectMany(i => at[i]).Distinct().ToList());
                    if (ret == 0) { error = Unsure(name, L.F("palPdfWhyRow", lines[upi].R.Page + 1, Quote(lines[upi].R.Text))); return sheets; }
                    link(upi, ret < 0 ? upi - 1 : dni + 1);
                }
                else if (above) link(upi, upi - 1);
                else if (below) link(dni, dni + 1);
            }

            // Final checks: a group with two figure lines aborts, quoting its first text line, or
            // its first line if all are figure lines. A figure group that took a figure-free boxed
            // line aborts as lost.
            var groups = groupsOf();
            foreach (List<int> g in groups.Values)
            {
                if (g.Count(i => lines[i].Figures) >= 2)
                {
                    int quoted = g.Where(i => !lines[i].Figures).DefaultIfEmpty(g.Min()).First();
                    error = Unsure(name, L.F("palPdfWhyRow", lines[g.Min()].R.Page + 1, Quote(lines[quoted].R.Text)));
                    return sheets;
                }
                if (g.Any(i => lines[i].Figures) && g.Any(i => noFig[i]))
                { error = lost(g.First(i => noFig[i])); return sheets; }
            }

            // deepest holds the widest figure-line piece per column, used as the column's full
            // width in Glue. space records whether the file marks trailing spaces on any word at
            // all.
            double[] deepest = new double[banded.Count];
            bool space = lines.Any(x => x.Pieces.Any(p => p.Words[p.Words.Count - 1].SpAfter));
            foreach (Ln ln in lines.Where(x => x.Figures)) foreach (Piece p in ln.Pieces)
                    deepest[p.Col] = Math.Max(deepest[p.Col], p.X2 - p.X);

            var sheet = new Xlsx.SheetRows { Name = "PDF" }; grid = new Grid();
            var seen = new HashSet<string>();
            foreach (List<int> g in groups.Values)
            {
                var cells = new string[banded.Count];
                string twoA = null, twoB = null, betweenName = null;
                bool figures = g.Any(i => lines[i].Figures);
                // A text-only group of single-piece lines goes entirely into the first line's
                // column, even if later lines were assigned elsewhere.
                bool single = !figures && g.All(i => lines[i].Pieces.Count == 1);
                var parts = new List<KeyValuePair<int, KeyValuePair<int, Piece>>>();
                if (single)
                {
                    Piece first = lines[g[0]].Pieces[0];
                    if (betweenName == null) betweenName = first.Between;
                    foreach (int i in g)
                        parts.Add(new KeyValuePair<int, KeyValuePair<int, Piece>>(first.Col, new KeyValuePair<int, Piece>(i, lines[i].Pieces[0])));
                }
                else
                {
                    foreach (int i in g)
                        foreach (Piece p in lines[i].Pieces)
                        {
                            if (betweenName == null) betweenName = p.Between;
                            var before = parts.LastOrDefault(x => x.Key == p.Col && x.Value.Key == i);
                            // Records the first two pieces of one line that landed in the same
                            // column; in per-glyph files only when they are at least a text size
                            // apart. Before is a default pair with a null piece when none exists.
                            if (before.Value.Value != null && twoA == null && (!perGlyph || p.X - before.Value.Value.X2 >= lines[i].Size))
                            { twoA = before.Value.Value.Text; twoB = p.Text; }
                            parts.Add(new KeyValuePair<int, KeyValuePair<int, Piece>>(p.Col, new KeyValuePair<int, Piece>(i, p)));
                        }
                }

                foreach (int col in parts.Select(x => x.Key).Distinct())
                {
                    // Pieces from one line are always spaced; pieces across lines are joined
                    // without a space when Glue says the word wrapped.
                    List<KeyValuePair<int, Piece>> run = parts.Where(x => x.Key == col).Select(x => x.Value).ToList();
                    // The column width is the larger of its widest figure piece and the widest
                    // piece in this run.
                    double full = Math.Max(deepest[col], run.Max(x => x.Value.X2 - x.Value.X));
                    var text = new StringBuilder(run[0].Value.Text);
                    for (int k = 1; k < run.Count; k++)
                    {
                        if (run[k].Key == run[k - 1].Key || !Glue(run[k - 1].Value, run[k].Value, full, lines[run[k - 1].Key].Size, space))
                            text.Append(' ');
                        text.Append(run[k].Value.Text);
                    }
                    cells[col] = text.ToString();
                }

                string joined = string.Join(" ", cells.Where(c => c != null).ToArray());
                // The short-circuit calls seen.Add only for text rows, so figure rows are always
                // kept, while a repeated text row with identical cell text is dropped after its
                // first occurrence.
                if (figures || seen.Add(joined))
                {
                    int from = g.Min(), to = g.Max();
                    // A row is sure when it has figures, holds a figure-free box, or has no close
                    // figure line directly above or below.
                    bool sure = figures || g.Any(i => noFig[i])
                        || !(from > 0 && lines[from - 1].Figures && same(from, from - 1))
                           && !(to + 1 < lines.Count && lines[to + 1].Figures && same(to, to + 1));
                    // Picks a guessed line, preferring one touching fewer than three bands; -1
                    // when there is none.
                    int guessed = g.Where(i => guess[i]).OrderBy(i => at[i].Count < 3 ? 0 : 1).DefaultIfEmpty(-1).First();
                    // Trailing empty cells are trimmed, but at least one cell is kept so that the
                    // row exists.
                    int last = cells.Length;
                    while (last > 0 && cells[last - 1] == null) last--;
                    sheet.Rows.Add(cells.Take(Math.Max(1, last)).Select(c => c ?? "").ToList());
                    sheet.Numeric.Add(Enumerable.Repeat(false, Math.Max(1, last)).ToList());
                    // Every Grid list gets exactly one entry per added sheet row, so an index into
                    // the sheet is also an index into the grid; Cells keeps the untrimmed array
                    // with nulls.
                    grid.Figures.Add(figures); grid.Page.Add(lines[g[0]].R.Page + 1); grid.Text.Add(Quote(joined));
                    grid.First.Add(cells.FirstOrDefault(c => c != null) ?? "");
                    grid.Filled.Add(cells.Count(c => c != null)); grid.Two.Add(twoA != null ? new[] { twoA, twoB } : null);
                    grid.Between.Add(betweenName); grid.Cells.Add(cells);
                    grid.Sure.Add(sure); grid.Guess.Add(guessed >= 0 ? Quote(lines[guessed].R.Text) : null);
                }
            }
            sheets.Add(sheet); return sheets;
        }

        // 1: one cell; -1: two cells; 2: one cell unless the pairing runs
        // between a line's last and the next line's first piece; -2: two cells
        // when the file does not write a character at a time; 0: no evidence.
        private static int Same(Ln la, Piece a, Ln lb, Piece b, bool perGlyph)
        {
            // Box evidence needs both pieces boxed by boxes that tie something; equal boxes mean
            // one cell and different boxes mean two.
            if (a.Box != null && b.Box != null && a.Holds != -2 && b.Holds != -2)
                return SameBox(a.Box, b.Box) ? 1 : -1;
            if (!a.Own || !b.Own) return 0;
            // b continuing at the operator right after a ends is no evidence when it is just the
            // last piece of one line flowing into the first piece of the next, since that is plain
            // reading order.
            if (b.Op1 == a.Op2 + 1)
                return la.Last != a || lb.First != b ? 2 : 0;
            return perGlyph ? 0 : -2;
        }

        // Whether a word wrapped onto the next line continues without a space.
        private static bool Glue(Piece a, Piece b, double full, double size, bool keeps)
        {
            // Never glues when a holds several words, either side is empty, or a's last word
            // carries a trailing space.
            if (a.Text.IndexOf(' ') >= 0 || a.Text.Length == 0 || b.Text.Length == 0 || a.Words[a.Words.Count - 1].SpAfter)
                return false;
            char c = a.Text[a.Text.Length - 1], d = b.Text[0];
            // A trailing hyphen is kept in the text and glued. When the file marks spaces
            // explicitly, the missing one means the word continues.
            if (c == '-' || keeps) return true;
            if (char.IsDigit(c) && char.IsDigit(d) || !char.IsLetterOrDigit(c) || !char.IsLetterOrDigit(d)) return false;
            // Otherwise glues only when a nearly fills the column, e.g. with full 50 and size 10,
            // a must be at least 46 wide.
            return a.X2 - a.X >= full - 0.4 * size;
        }

        // 'L' for a left-aligned column, 'R' for a right-aligned one.
        private static char Kind(List<Piece> ps, double tol)
        {
            // One piece cannot show alignment. Both edges aligned also gives ' ', since the column
            // then cannot be told apart. E.g. with tol 1, left spread 0.5 and right spread 8 gives
            // 'L'.
            if (ps.Count < 2) return ' ';
            double left = ps.Max(p => p.X) - ps.Min(p => p.X);
            double right = ps.Max(p => p.X2) - ps.Min(p => p.X2);
            if (left <= tol && right <= tol) return ' ';
            if (right <= tol) return 'R';
            return left <= tol ? 'L' : ' ';
        }

        /// <summary>
        /// Sorted by start; spans touching within 0.01 merge into new arrays, e.g. [0,10], [9,20],
        /// [25,30] become [0,20], [25,30].
        /// </summary>
        private static List<double[]> Union(IEnumerable<double[]> spans)
        {
            var merged = new List<double[]>();
            foreach (double[] s in spans.OrderBy(x => x[0]))
            {
                if (merged.Count > 0 && s[0] <= merged[merged.Count - 1][1] + 0.01)
                    merged[merged.Count - 1][1] = Math.Max(merged[merged.Count - 1][1], s[1]);
                else
                    merged.Add(new[] { s[0], s[1] });
            }
            return merged;
        }

        /// <summary>
        /// Horizontal gap to the nearest column, 0 when overlapping, double.MaxValue when there are
        /// no columns.
        /// </summary>
        private static double Dist(List<double[]> cols, double x, double x2)
        {
            double best = double.MaxValue;
            foreach (double[] c in cols)
                best = Math.Min(best, Math.Max(0, Math.Max(c[0] - x2, x - c[1])));
            return best;
        }

        private static int Col(List<double[]> cols, char[] kind, Piece p, double size, ref string between)
        {
            double x = p.X, x2 = p.X2;
            // A box containing exactly one band (±0.5) decides the column outright.
            if (p.Box != null)
            {
                int only = -1, inBox = 0;
                for (int i = 0; i < cols.Count; i++)
                    if (cols[i][0] >= p.Box[0] - 0.5 && cols[i][1] <= p.Box[2] + 0.5) { inBox++; only = i; }
                if (inBox == 1) return only;
            }
            int best = -1, firstFit = -1;
            double most = 0;
            for (int i = 0; i < cols.Count; i++)
            {
                double over = Math.Min(x2, cols[i][1]) - Math.Max(x, cols[i][0]);
                if (over <= 0) continue;
                // The leftmost band overlapping at least a quarter of the piece's width or of the
                // band's own width wins. Failing that, the band with the largest overlap wins.
                // With no bands, 0 is returned.
                if (firstFit < 0 && (over >= 0.25 * (x2 - x) || over >= 0.25 * (cols[i][1] - cols[i][0]))) firstFit = i;
                if (over > most) { most = over; best = i; }
            }
            if (firstFit >= 0) return firstFit;
            if (best >= 0 || cols.Count == 0) return Math.Max(0, best);

            int left = -1, right = -1;
            for (int i = 0; i < cols.Count; i++)
            {
                if (cols[i][1] <= x && (left < 0 || cols[i][1] > cols[left][1])) left = i;
                if (cols[i][0] >= x2 && (right < 0 || cols[i][0] < cols[right][0])) right = i;
            }
            // With no overlap, a piece between a right-aligned band and the next band goes right,
            // and one before a left-aligned band goes left, since those bands' fixed edges face
            // away from it.
            if (left >= 0 && right >= 0 && kind[left] == 'R') return right;
            if (left >= 0 && right >= 0 && kind[right] == 'L') return left;

            int near = -1, next = -1;
            double d1 = double.MaxValue, d2 = double.MaxValue;
            for (int i = 0; i < cols.Count; i++)
            {
                double d = Math.Max(0, Math.Max(cols[i][0] - x2, x - cols[i][1]));
                if (d < d1) { d2 = d1; next = near; d1 = d; near = i; }
                else if (d < d2) { d2 = d; next = i; }
            }
            // Otherwise the nearest band wins. When the runner-up is within a quarter of the text
            // size, the piece's text is recorded as sitting between columns.
            if (next >= 0 && d2 - d1 < 0.25 * size && between == null) between = p.Text;
            return near;
        }

        public static void Check(PalList l, Grid g, string name, bool mapped)
        {
            // H1 among the checks reopens a list that already has a Problem. Without H1, an
            // existing Problem ends the check.
            bool h1 = l.Checks.Any(c => c.Code == "H1");
            if (l.Problem != "" && !h1) return;
            int head = -1;
            // HeaderRow is 1-based, while grid indices are 0-based.
            if (!h1) head = l.HeaderRow - 1;
            else if (!mapped)
            {
                // With H1 and no mapping, the header is the first text row within 60 grid rows
                // that has three or more filled cells and an ambiguous column or a doubled cell.
                for (int d = 0; d < g.Text.Count && d < 60 && head < 0; d++)
                    if (!g.Figures[d] && g.Filled[d] >= 3 && (g.Between[d] != null || g.Two[d] != null)) head = d;
            }
            if (head < 0 || head >= g.Text.Count) return;
            if (!mapped)
            {
                if (g.Between[head] != null)
                { l.Problem = Unsure(name, L.F("palPdfWhyCol", g.Page[head], Quote(g.Between[head]))); return; }
                if (g.Two[head] != null)
                { l.Problem = Unsure(name, L.F("palPdfWhyTwo", g.Page[head], Quote(g.Two[head][0]), Quote(g.Two[head][1]))); return; }
            }
            // With H1, only the column ambiguities are reported; nothing else is checked.
            if (h1) return;
            if (g.Guess[head] != null)
            { l.Problem = Unsure(name, L.F("palPdfWhyRow", g.Page[head], g.Guess[head])); return; }

            // A figure line below the header that no item took.
            for (int e = head + 1; e < g.Text.Count; e++)
                if (g.Figures[e] && !l.Used.Contains(e) && (l.TotalsRow < 0 || e <= l.TotalsRow) && !TotalRx.IsMatch(g.First[e]))
                { l.Problem = Unsure(name, L.F("palPdfWhyLeft", g.Page[e], g.Text[e])); return; }

            // A text line among the items, not surely apart, with a value in an item column.
            int lastRow = l.Lines.Count > 0 ? l.Lines.Max(x => x.Row) - 1 : -1;
            List<int> itemCols = ItemRoles.Where(k => l.Roles.ContainsKey(k)).Select(k => l.Roles[k]).ToList();
            for (int r = head + 1; r < lastRow && r < g.Text.Count; r++)
            {
                if (g.Figures[r] || g.Sure[r]) continue;
                if (itemCols.Any(c => c >= 0 && c < g.Cells[r].Length && !string.IsNullOrEmpty(g.Cells[r][c])))
                { l.Problem = Unsure(name, L.F("palPdfWhyLost", g.Page[r], g.Text[r])); return; }
            }
        }

        /// <summary>
        /// Per-row side data for Check. Each list runs parallel to the sheet rows, with Page
        /// 1-based and Two and Guess null when absent.
        /// </summary>
        public sealed class Grid
        {
            internal readonly List<bool> Figures = new List<bool>();
            internal readonly List<int> Page = new List<int>();
            internal readonly List<string> Text = new List<string>();
            internal readonly List<string> First = new List<string>();
            internal readonly List<int> Filled = new List<int>();
            internal readonly List<string[]> Two = new List<string[]>();
            internal readonly List<string> Between = new List<string>();
            internal readonly List<string[]> Cells = new List<string[]>();
            internal readonly List<bool> Sure = new List<bool>();
            internal readonly List<string> Guess = new List<string>();
        }

        /// <summary>
        /// A run of words on one line. Op1 and Op2 span its operator range, and Own is false when
        /// that range overlaps another piece's. Holds is -2 unless box handling sets it to the
        /// figure line its box ties or to -1.
        /// </summary>
        private sealed class Piece
        {
            public double X;
            public double X2;
            public int Col;
            public int Op1;
            public int Op2;
            public bool Own;
            public string Between;
            public double[] Box;
            public string Text = "";
            public List<PdfWord> Words = new List<PdfWord>();
            public int Holds = -2;
        }

        /// <summary>
        /// One PDF row with its pieces. Size is floored at 1, and Figures marks two or more numeric
        /// pieces.
        /// </summary>
        private sealed class Ln
        {
            public PdfRow R;
            public double Y;
            public double Size;
            public bool Figures;
            public Piece First;
            public Piece Last;
            public List<Piece> Pieces = new List<Piece>();
        }
    }
}
