/*
 * Keeps one worksheet in memory as sparse cells keyed by row and then by column, together with
 * widths, heights, merges and page settings, and writes it as a SpreadsheetML worksheet part.
 * Text, Num and Formula each overwrite the whole cell content, while Style only sets the style.
 * Xml walks the sorted rows and cells in ascending order and emits inline strings, numbers, or
 * formulas with cached values, followed by autofilter, merges, page setup, footer and row breaks.
 * Column letters come from InvoiceImport.Col, which is given a zero-based column index.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
namespace ValroLor
{
// ═══════════════════════════════════════════════════════════════════════════════
//  Core — single writable sheet model (data + layout + styling)
//
//  Values are stored with their formulas, so the model renders to xlsx with
//  live formulas.
// ═══════════════════════════════════════════════════════════════════════════════

    public sealed class XSheet
    {
        internal string Name = "";
        // This sheet's print footer.
        public string Footer = "";
        public bool Landscape;
        public int TitleRowsFrom, TitleRowsTo;      // 1-based
        public bool AutoFilter;
        public int FreezeRows;                       // rows pinned above the autofilter
        /// <summary>
        /// The sorted keys make Xml emit rows and cells in ascending order, as the worksheet format
        /// expects.
        /// </summary>
        private readonly SortedDictionary<int, SortedDictionary<int, Cell>> rows = new SortedDictionary<int, SortedDictionary<int, Cell>>();
        private readonly SortedDictionary<int, double> widths = new SortedDictionary<int, double>();
        /// <summary>
        /// These keys are not sorted; Xml merges them into a sorted set so that a row with only a
        /// height is still written.
        /// </summary>
        private readonly Dictionary<int, double> heights = new Dictionary<int, double>();
        private readonly List<string> merges = new List<string>();
        /// <summary>
        /// Duplicates and any order are allowed here; Xml removes duplicates and sorts the list
        /// when it writes.
        /// </summary>
        public List<int> Breaks = new List<int>();        // 1-based rows a page break follows

        /// <summary>
        /// Rows run 1..1048576 and columns 1..16384. Missing rows and cells are created on demand,
        /// so even a Style call leaves a cell that Xml will write.
        /// </summary>
        private Cell At(int r, int c)
        {
            if (r < 1 || c < 1 || r > 1048576 || c > 16384) throw new ArgumentOutOfRangeException("r");
            SortedDictionary<int, Cell> row;
            if (!rows.TryGetValue(r, out row)) rows[r] = row = new SortedDictionary<int, Cell>();
            Cell cell;
            if (!row.TryGetValue(c, out cell)) row[c] = cell = new Cell();
            return cell;
        }

        // Excel limits cell text to 32,767 characters; clamp at write time
        // so a confirmed backup or report never fails on an oversized field.
        public const int MaxText = 32767;
        /// <summary>
        /// A null becomes empty text, and clearing Num to NaN and Formula makes the text branch in
        /// Xml apply; empty text is written as a styled blank cell.
        /// </summary>
        public void Text(int r, int c, string v, XStyle s)
        { var cl = At(r, c); cl.Text = FitText(v ?? ""); cl.Num = double.NaN; cl.Formula = null; cl.Style = s; }
        /// <summary>
        /// Example: for 40000 characters, end is 32766, so 32766 characters plus "…" gives 32767.
        /// If v[32765] is a high surrogate, end becomes 32765 and the result is 32766 characters
        /// long.
        /// </summary>
        private static string FitText(string v)
        {
            if (v.Length <= MaxText) return v;
            int end = MaxText - 1;
            if (char.IsHighSurrogate(v[end - 1])) end--;   // never orphan half a pair
            return v.Substring(0, end) + "…";
        }
        /// <summary>
        /// A NaN or infinite value leaves no text, so Xml writes this cell as a styled blank.
        /// </summary>
        public void Num(int r, int c, double v, XStyle s)
        { var cl = At(r, c); cl.Text = null; cl.Num = v; cl.Formula = null; cl.Style = s; }
        /// <summary>
        /// The cached value is written as &lt;v&gt; unless it is NaN or infinite; the formula text
        /// is escaped.
        /// </summary>
        public void Formula(int r, int c, string f, double cached, XStyle s)
        { var cl = At(r, c); cl.Text = null; cl.Num = cached; cl.Formula = f; cl.Style = s; }
        public void Style(int r, int c, XStyle s) { At(r, c).Style = s; }

        // Excel's maximum row height in points.
        public const double MaxHeight = 409;

        /// <summary>
        /// Builds an A1-style range such as "X1:Y2" from 1-based corners; the inputs are not
        /// checked here.
        /// </summary>
        public void Merge(int r1, int c1, int r2, int c2)
        { merges.Add(InvoiceImport.Col(c1 - 1) + r1 + ":" + InvoiceImport.Col(c2 - 1) + r2); }
        public void Width(int c, double chars) { widths[c] = chars; }
        /// <summary>
        /// Example: 500 points is stored as 409.
        /// </summary>
        public void Height(int r, double pt) { heights[r] = Math.Min(pt, MaxHeight); }

        public int LastRow
        {
            // Returns 0 for an empty sheet. Rows that only have a height are not counted.
            get { return rows.Count > 0 ? rows.Keys.Max() : 0; }
        }

        public int LastCol
        {
            // Never less than 1, and columns that only have a width also count.
            get
            {
                int max = 1;
                foreach (var r in rows.Values) if (r.Count > 0) max = Math.Max(max, r.Keys.Max());
                foreach (int c in widths.Keys) max = Math.Max(max, c);
                return max;
            }
        }

        /// <summary>
        /// Round-trip format in the invariant culture keeps full precision and always uses '.' as
        /// the decimal point, whatever the user's locale.
        /// </summary>
        private static string N(double v) { return v.ToString("R", System.Globalization.CultureInfo.InvariantCulture); }

        internal string Xml(bool selected)
        {
            var sb = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\">");
            // Together with fitToWidth 1 and fitToHeight 0 below, this prints the sheet one page
            // wide and as many pages tall as needed.
            sb.Append("<sheetPr><pageSetUpPr fitToPage=\"1\"/></sheetPr>");
            sb.Append("<sheetViews><sheetView workbookViewId=\"0\"" + (selected ? " tabSelected=\"1\"" : "") + ">");
            // Example: FreezeRows 3 splits the view after row 3, and scrolling starts at A4.
            if (FreezeRows > 0) sb.Append("<pane ySplit=\"" + FreezeRows + "\" topLeftCell=\"A" + (FreezeRows + 1) + "\" activePane=\"bottomLeft\" state=\"frozen\"/><selection pane=\"bottomLeft\"/>");
            sb.Append("</sheetView></sheetViews>");
            if (widths.Count > 0)
            {
                sb.Append("<cols>");
                foreach (var kv in widths) sb.Append("<col min=\"" + kv.Key + "\" max=\"" + kv.Key + "\" width=\"" + N(kv.Value) + "\" customWidth=\"1\"/>");
                sb.Append("</cols>");
            }
            sb.Append("<sheetData>");
            var rowNumbers = new SortedSet<int>(rows.Keys);
            foreach (int ht in heights.Keys) rowNumbers.Add(ht);
            foreach (int r in rowNumbers)
            {
                double h; bool hasH = heights.TryGetValue(r, out h);
                sb.Append("<row r=\"" + r + "\"" + (hasH ? " ht=\"" + N(h) + "\" customHeight=\"1\"" : "") + ">");
                SortedDictionary<int, Cell> row;
                if (rows.TryGetValue(r, out row)) foreach (var kv in row)
                    {
                        string @ref = InvoiceImport.Col(kv.Key - 1) + r;
                        // Style 0 is omitted, so the cell uses the default; any other value is
                        // written as its integer index.
                        string sa = kv.Value.Style != 0 ? " s=\"" + (int)kv.Value.Style + "\"" : "";
                        var c = kv.Value;
                        // Formula comes first, then a finite number, then non-empty text; a cell
                        // with none of these, such as one only styled, is written empty.
                        if (c.Formula != null)
                            sb.Append("<c r=\"" + @ref + "\"" + sa + "><f>" + Esc(c.Formula) + "</f>" + (double.IsNaN(c.Num) || double.IsInfinity(c.Num) ? "" : "<v>" + N(c.Num) + "</v>") + "</c>");
                        else if (!double.IsNaN(c.Num) && !double.IsInfinity(c.Num))
                            sb.Append("<c r=\"" + @ref + "\"" + sa + "><v>" + N(c.Num) + "</v></c>");
                        else if (!string.IsNullOrEmpty(c.Text))
                            sb.Append("<c r=\"" + @ref + "\" t=\"inlineStr\"" + sa + "><is><t xml:space=\"preserve\">" + Esc(c.Text) + "</t></is></c>");
                        else sb.Append("<c r=\"" + @ref + "\"" + sa + "/>");
                    }
                sb.Append("</row>");
            }
            sb.Append("</sheetData>");
            // The filter is written only when rows are frozen and data reaches the frozen header
            // row.
            if (AutoFilter && FreezeRows > 0 && LastRow >= FreezeRows) sb.Append("<autoFilter ref=\"" + FilterRef() + "\"/>");
            if (merges.Count > 0)
            {
                sb.Append("<mergeCells count=\"" + merges.Count + "\">");
                foreach (var m in merges) sb.Append("<mergeCell ref=\"" + m + "\"/>");
                sb.Append("</mergeCells>");
            }
            sb.Append("<pageMargins left=\"0.4\" right=\"0.4\" top=\"0.6\" bottom=\"0.6\" header=\"0.3\" footer=\"0.3\"/>");
            sb.Append("<pageSetup paperSize=\"9\" orientation=\"" + (Landscape ? "landscape" : "portrait") + "\" fitToWidth=\"1\" fitToHeight=\"0\"/>");
            if (Footer != "") sb.Append("<headerFooter><oddFooter>" + Esc(Footer) + "</oddFooter></headerFooter>");
            if (Breaks.Count > 0)
            {
                var bs = Breaks.Distinct().OrderBy(i => i).ToList();
                sb.Append("<rowBreaks count=\"" + bs.Count + "\" manualBreakCount=\"" + bs.Count + "\">");
                foreach (var b in bs) sb.Append("<brk id=\"" + b + "\" max=\"16383\" man=\"1\"/>");
                sb.Append("</rowBreaks>");
            }
            sb.Append("</worksheet>");
            return sb.ToString();
        }
        /// <summary>
        /// The range starts on the last frozen row, which works as the header. Example: FreezeRows
        /// 3, LastRow 50 and LastCol 6 give "A3:" + Col(5) + "50"; Math.Max keeps the end row from
        /// falling above the start.
        /// </summary>
        internal string FilterRef() { return "A" + FreezeRows + ":" + InvoiceImport.Col(LastCol - 1) + Math.Max(FreezeRows, LastRow); }

        // Control characters (seen pasted in vendor names) are invalid in XML 1.0.
        internal static string Esc(string s)
        {
            // Quotes are escaped so the result also fits inside double-quoted attributes. Control
            // characters other than tab, LF and CR, as well as U+FFFE and U+FFFF, each become a
            // single space.
            var sb = new StringBuilder(s.Length);
            foreach (char ch in s)
                if (ch == '&') sb.Append("&amp;");
                else if (ch == '<') sb.Append("&lt;");
                else if (ch == '>') sb.Append("&gt;");
                else if (ch == '"') sb.Append("&quot;");
                else if (ch < 32 && ch != '\t' && ch != '\n' && ch != '\r' || ch == '\uFFFE' || ch == '\uFFFF') sb.Append(' ');
                else sb.Append(ch);
            return sb.ToString();
        }

        private sealed class Cell
        {
            public string Text;
            public string Formula;
            /// <summary>
            /// NaN marks a cell with no number, which Xml relies on to choose the text or blank
            /// branch.
            /// </summary>
            public double Num = double.NaN;
            public XStyle Style;
        }
    }

    public enum AllocBasis { Value, Weight, Volume, Quantity, Manual, Direct }
    public enum FxFail { Offline, Service, Currency }
}
