using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace ValroLor
{
    // 表のPDF（A4横）と、PdfCanvas が使う文字まわりの道具：WinAnsi への当てはめ、
    // Helvetica の字幅、折り返し。フォントは埋め込まず、標準の Helvetica / Helvetica-Bold。
    public static class PdfTable
    {
        public static readonly Encoding Win = Encoding.GetEncoding(1252);

        private const double Margin = 36, Pad = 3, CellSize = 8, Leading = 1.2;

        /// <summary>
        /// A table as a PDF: the header lines (the first one as the title), the column headings
        /// repeated on every page, then the rows. Widths are relative; the columns share the page
        /// width in those proportions. Shade greys a row and Bold sets it in bold. The footer and
        /// the page number go at the foot of every page.
        /// </summary>
        public static void Write(string path, string[] headerLines, string[] columns, float[] widths, List<PdfTableRow> rows, string footer)
        {
            columns = columns ?? new string[0];
            int n = Math.Max(1, columns.Length);
            double usable = PdfCanvas.W - 2 * Margin;
            double sum = widths != null && widths.Length == n ? widths.Sum(w => Math.Max(0f, w)) : 0;
            double[] colW = Enumerable.Range(0, n).Select(i => sum > 0 ? usable * Math.Max(0f, widths[i]) / sum : usable / n).ToArray();
            double bottom = Margin + 14, line = CellSize * Leading;

            var pdf = new PdfCanvas();
            double y = 0;
            Func<string[], bool, double> rowHeight = null;
            Action<string[], bool, bool, double> drawRow = null;
            List<List<string>> wrapped = null;
            // The lines a cell needs, cut so that one row never outgrows a page.
            int maxLines = (int)Math.Max(1, Math.Floor((PdfCanvas.H - Margin - bottom - 2 * line - 4 * Pad) / line) - 2);
            rowHeight = (cells, bold) =>
            {
                wrapped = new List<List<string>>();
                int most = 1;
                for (int c = 0; c < n; c++)
                {
                    var lines = Wrap(c < cells.Length ? cells[c] ?? "" : "", (float)(colW[c] - 2 * Pad), (float)CellSize, bold);
                    if (lines.Count > maxLines) lines = lines.Take(maxLines).ToList();
                    wrapped.Add(lines);
                    most = Math.Max(most, lines.Count);
                }
                return most * line + 2 * Pad;
            };
            drawRow = (cells, bold, shade, h) =>
            {
                double x = Margin;
                for (int c = 0; c < n; c++)
                {
                    pdf.Width(0.5);
                    pdf.Stroke(0.6, 0.6, 0.6);
                    if (shade) pdf.Fill(0.88, 0.88, 0.88);
                    pdf.Rect(x, y - h, colW[c], h, shade, true);
                    pdf.Fill(0, 0, 0);
                    double ty = y - Pad - CellSize;
                    foreach (string s in wrapped[c]) { pdf.Text(x + Pad, ty, CellSize, bold, s); ty -= line; }
                    x += colW[c];
                }
                y -= h;
            };
            Action head = () =>
            {
                double h = rowHeight(columns, true);
                drawRow(columns, true, true, h);
            };

            pdf.NewPage();
            y = PdfCanvas.H - Margin;
            bool first = true;
            foreach (string text in headerLines ?? new string[0])
            {
                double size = first ? 14 : 9;
                foreach (string s in Wrap(text ?? "", (float)usable, (float)size, first))
                {
                    y -= size * Leading;
                    pdf.Text(Margin, y, size, first, s);
                }
                y -= first ? 6 : 2;
                first = false;
            }
            y -= 6;
            head();
            foreach (PdfTableRow r in rows ?? new List<PdfTableRow>())
            {
                string[] cells = r.Cells ?? new string[0];
                double h = rowHeight(cells, r.Bold);
                if (y - h < bottom)
                {
                    pdf.NewPage();
                    y = PdfCanvas.H - Margin;
                    head();
                    h = rowHeight(cells, r.Bold);
                }
                drawRow(cells, r.Bold, r.Shade, h);
            }

            // The foot of each page is written once the page count is known.
            int pages = pdf.Count;
            string foot = PdfCanvas.Cut(footer ?? "", usable - 80, 7, false);
            for (int p = 1; p <= pages; p++)
            {
                pdf.Go(p);
                pdf.Fill(0.35, 0.35, 0.35);
                if (foot != "") pdf.Text(Margin, Margin - 12, 7, false, foot);
                string number = p.ToString(CultureInfo.InvariantCulture) + " / " + pages.ToString(CultureInfo.InvariantCulture);
                pdf.Text(PdfCanvas.W - Margin - TextW(number, 7, false), Margin - 12, 7, false, number);
            }
            File.WriteAllBytes(path, pdf.Save());
        }

        /// <summary>
        /// A PDF number: invariant, at most three decimals, no exponent.
        /// </summary>
        public static string F(float v)
        {
            if (float.IsNaN(v) || float.IsInfinity(v)) v = 0;
            return ((decimal)Math.Round((double)v, 3)).ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A PDF literal string body: the text fitted to WinAnsi, with the backslash and both
        /// parentheses escaped and line breaks flattened to spaces.
        /// </summary>
        public static string Esc(string s)
        {
            var sb = new StringBuilder();
            foreach (char ch in Fit(s ?? ""))
            {
                if (ch == '\\' || ch == '(' || ch == ')') sb.Append('\\').Append(ch);
                else if (ch < 32) sb.Append(' ');
                else sb.Append(ch);
            }
            return sb.ToString();
        }

        private static HashSet<char> winChars;
        private static HashSet<char> WinChars
        {
            get
            {
                if (winChars == null)
                {
                    var set = new HashSet<char>();
                    for (int b = 0xA0; b < 256; b++) set.Add(Win.GetString(new[] { (byte)b })[0]);
                    for (int b = 0x80; b < 0xA0; b++) { char c = Win.GetString(new[] { (byte)b })[0]; if (c >= 0x100) set.Add(c); }
                    winChars = set;
                }
                return winChars;
            }
        }

        private static readonly Dictionary<char, string> Swaps = new Dictionary<char, string>
        {
            { '→', "->" }, { '←', "<-" }, { '↔', "<->" }, { '⇒', "=>" }, { '≤', "<=" }, { '≥', ">=" }, { '≠', "<>" },
            { '\u2212', "-" }, { '\u2010', "-" }, { '\u2011', "-" }, { '\u2012', "-" }, { '\u2015', "—" },
            { '\u2002', " " }, { '\u2003', " " }, { '\u2007', " " }, { '\u2009', " " }, { '\u200A', " " }, { '\u202F', " " },
            { '\u200B', "" }, { '\u200E', "" }, { '\u200F', "" }, { '\uFEFF', "" }, { '✓', "v" }, { '✔', "v" }, { '✗', "x" }, { '✘', "x" },
            { '″', "\"" }, { '′', "'" }, { '√', "v" }, { '∅', "Ø" }, { '№', "No" }
        };

        /// <summary>
        /// The text as the standard fonts can show it (WinAnsi): a few signs become their ASCII
        /// form, accented letters outside WinAnsi lose their accent, anything else is "?". Line
        /// breaks and tabs stay for the caller to handle.
        /// </summary>
        public static string Fit(string s)
        {
            var sb = new StringBuilder((s ?? "").Length);
            string t = s ?? "";
            for (int i = 0; i < t.Length; i++)
            {
                char ch = t[i];
                string swap;
                if (ch < 128) sb.Append(ch);
                else if (Swaps.TryGetValue(ch, out swap)) sb.Append(swap);
                else if (WinChars.Contains(ch)) sb.Append(ch);
                else if (char.IsHighSurrogate(ch)) { sb.Append('?'); if (i + 1 < t.Length && char.IsLowSurrogate(t[i + 1])) i++; }
                else
                {
                    string d = ch.ToString().Normalize(NormalizationForm.FormD);
                    sb.Append(d.Length > 1 && (d[0] < 128 || WinChars.Contains(d[0])) ? d[0] : '?');
                }
            }
            return sb.ToString();
        }

        // Advance widths of Helvetica and Helvetica-Bold (Adobe AFM, 1/1000 em) for ' ' to '~'.
        private static readonly short[] Regular = {
            278, 278, 355, 556, 556, 889, 667, 191, 333, 333, 389, 584, 278, 333, 278, 278,
            556, 556, 556, 556, 556, 556, 556, 556, 556, 556, 278, 278, 584, 584, 584, 556,
            1015, 667, 667, 722, 722, 667, 611, 778, 722, 278, 500, 667, 556, 833, 722, 778,
            667, 778, 722, 667, 611, 722, 667, 944, 667, 667, 611, 278, 278, 278, 469, 556,
            333, 556, 556, 500, 556, 556, 278, 556, 556, 222, 222, 500, 222, 833, 556, 556,
            556, 556, 333, 500, 278, 556, 500, 722, 500, 500, 500, 334, 260, 334, 584 };
        private static readonly short[] Heavy = {
            278, 333, 474, 556, 556, 889, 722, 238, 333, 333, 389, 584, 278, 333, 278, 278,
            556, 556, 556, 556, 556, 556, 556, 556, 556, 556, 333, 333, 584, 584, 584, 611,
            975, 722, 722, 722, 722, 667, 611, 778, 722, 278, 556, 722, 611, 833, 722, 778,
            667, 778, 722, 667, 611, 722, 667, 944, 667, 667, 611, 333, 278, 333, 584, 556,
            333, 556, 611, 556, 611, 556, 333, 611, 611, 278, 278, 556, 278, 889, 611, 611,
            611, 611, 389, 556, 333, 611, 556, 778, 556, 556, 500, 389, 280, 389, 584 };
        // The WinAnsi signs above '~' whose width is not that of a plain letter: regular, bold.
        private static readonly Dictionary<char, short[]> Signs = new Dictionary<char, short[]>
        {
            { '\u00A0', new short[] { 278, 278 } }, { '…', new short[] { 1000, 1000 } }, { '–', new short[] { 556, 556 } }, { '—', new short[] { 1000, 1000 } },
            { '‘', new short[] { 222, 278 } }, { '’', new short[] { 222, 278 } }, { '‚', new short[] { 222, 278 } },
            { '“', new short[] { 333, 500 } }, { '”', new short[] { 333, 500 } }, { '„', new short[] { 333, 500 } },
            { '•', new short[] { 350, 350 } }, { '°', new short[] { 400, 400 } }, { '«', new short[] { 556, 556 } }, { '»', new short[] { 556, 556 } },
            { '‹', new short[] { 333, 333 } }, { '›', new short[] { 333, 333 } }, { '×', new short[] { 584, 584 } }, { '÷', new short[] { 584, 584 } },
            { '±', new short[] { 584, 584 } }, { '¬', new short[] { 584, 584 } }, { '·', new short[] { 278, 278 } }, { '€', new short[] { 556, 556 } },
            { '£', new short[] { 556, 556 } }, { '¥', new short[] { 556, 556 } }, { '¢', new short[] { 556, 556 } }, { '¤', new short[] { 556, 556 } },
            { '§', new short[] { 556, 556 } }, { '¶', new short[] { 537, 556 } }, { '©', new short[] { 737, 737 } }, { '®', new short[] { 737, 737 } },
            { '™', new short[] { 1000, 1000 } }, { '‰', new short[] { 1000, 1000 } }, { '†', new short[] { 556, 556 } }, { '‡', new short[] { 556, 556 } },
            { '¹', new short[] { 333, 333 } }, { '²', new short[] { 333, 333 } }, { '³', new short[] { 333, 333 } },
            { '¼', new short[] { 834, 834 } }, { '½', new short[] { 834, 834 } }, { '¾', new short[] { 834, 834 } },
            { '¡', new short[] { 333, 333 } }, { '¿', new short[] { 611, 611 } }, { '¦', new short[] { 260, 280 } }, { '¨', new short[] { 333, 333 } },
            { 'ª', new short[] { 370, 370 } }, { 'º', new short[] { 365, 365 } }, { '¯', new short[] { 333, 333 } }, { '´', new short[] { 333, 333 } },
            { '¸', new short[] { 333, 333 } }, { 'µ', new short[] { 556, 611 } }, { 'ˆ', new short[] { 333, 333 } }, { '˜', new short[] { 333, 333 } },
            { 'ƒ', new short[] { 556, 556 } }, { 'ß', new short[] { 611, 611 } }, { 'æ', new short[] { 889, 889 } }, { 'Æ', new short[] { 1000, 1000 } },
            { 'œ', new short[] { 944, 944 } }, { 'Œ', new short[] { 1000, 1000 } }, { 'ø', new short[] { 611, 611 } }, { 'Ø', new short[] { 778, 778 } },
            { 'ð', new short[] { 556, 611 } }, { 'Ð', new short[] { 722, 722 } }, { 'þ', new short[] { 556, 611 } }, { 'Þ', new short[] { 667, 667 } }
        };

        /// <summary>
        /// The width of the text in points at this size, from the Helvetica metrics. Accented
        /// letters are as wide as their base letter, as in the font.
        /// </summary>
        public static double TextW(string s, float size, bool bold)
        {
            short[] table = bold ? Heavy : Regular;
            double w = 0;
            foreach (char ch in s ?? "")
            {
                short[] sign;
                if (ch >= ' ' && ch <= '~') w += table[ch - ' '];
                else if (Signs.TryGetValue(ch, out sign)) w += sign[bold ? 1 : 0];
                else
                {
                    char b = ch.ToString().Normalize(NormalizationForm.FormD)[0];
                    w += b >= ' ' && b <= '~' ? table[b - ' '] : 556;
                }
            }
            return w * size / 1000.0;
        }

        /// <summary>
        /// The text cut into lines no wider than the width: at its own line breaks, then between
        /// words; a word wider than the line is broken where it has to be. Always one line at
        /// least. The lines come back fitted to WinAnsi.
        /// </summary>
        public static List<string> Wrap(string s, float width, float size, bool bold)
        {
            var lines = new List<string>();
            foreach (string para in Fit(s ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Replace('\t', ' ').Split('\n'))
            {
                string line = "";
                foreach (string piece in para.Split(' '))
                {
                    if (piece == "") continue;
                    string word = piece;
                    string trial = line == "" ? word : line + " " + word;
                    if (TextW(trial, size, bold) <= width) { line = trial; continue; }
                    if (line != "") { lines.Add(line); line = ""; }
                    while (word.Length > 1 && TextW(word, size, bold) > width)
                    {
                        int k = word.Length - 1;
                        while (k > 1 && TextW(word.Substring(0, k), size, bold) > width) k--;
                        lines.Add(word.Substring(0, k));
                        word = word.Substring(k);
                    }
                    line = word;
                }
                lines.Add(line);
            }
            return lines;
        }
    }
}
