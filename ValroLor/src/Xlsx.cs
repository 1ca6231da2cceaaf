using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;

namespace ValroLor
{
    /// <summary>
    /// The spreadsheet reader we have, and it is a reader -- it never writes a workbook and never
    /// computes a formula (the cached value the file carries is taken instead). It goes sheet by
    /// sheet through XmlReader with DtdProcessing.Prohibit and no resolver, and every read is
    /// bounded by the ceilings below.
    ///
    /// A cell whose style is a date is read as the date it is, not the serial number behind it
    /// (dd/MM/yyyy, dd/MM/yyyy HH:mm when there is a time). Other number cells are written back
    /// through Number, which leaves figures of fifteen digits or more as the file holds them.
    /// </summary>
    public static class Xlsx
    {
        public static List<List<string>> Read(string path)
        {
            bool cut;
            var rows = new List<List<string>>();
            // The row budget is unlimited, so cut never changes here; only the column and
            // character ceilings apply.
            foreach (var s in Sheets(path, int.MaxValue, MaxCols, out cut))
            {
                rows.AddRange(s.Rows);
                // A blank separator row follows each sheet, the last one included.
                rows.Add(new List<string>());                              // a blank row between pages
            }
            return rows;
        }

        /// <summary>
        /// The file, sheet by sheet -- each under the name its tab carries; nothing is hardcoded.
        /// Hidden tabs are skipped unless every sheet is hidden or hidden ones were asked for. The
        /// budget is rows: once a sheet is cut at the budget, the sheets after it are not returned.
        /// </summary>
        public static List<Sheet> Sheets(string path, int maxRows, int maxCols, out bool truncated, bool hidden = false)
        {
            return Sheets(path, maxRows, maxCols, out truncated, hidden, false);
        }

        /// <summary>
        /// one: the sheet a reader importing from a list asked for. Only the first sheet that holds
        /// what the caller looks for (any row with cells, when no test is given) is read in full;
        /// every sheet after it is read no further than its first row.
        /// </summary>
        internal static List<Sheet> Sheets(string path, int maxRows, int maxCols, out bool truncated,
                                           bool hidden, bool one, Func<Sheet, bool> holds = null)
        {
            truncated = false;
            // Only .xml and .rels entries are taken out of the package, within Budget.
            var raw = Zip.Read(InvoiceImport.ReadShared(path, Budget),
                               n => n.EndsWith(".xml", StringComparison.OrdinalIgnoreCase) ||
                                    n.EndsWith(".rels", StringComparison.OrdinalIgnoreCase), Budget);
            var shared = new List<string>();
            byte[] ss;
            if (raw.TryGetValue("xl/sharedStrings.xml", out ss))
                using (var r = Reader(ss))
                    while (r.Read())
                        if (r.NodeType == XmlNodeType.Element && r.LocalName == "si") shared.Add(Text(r));
            // Tabs come in workbook order, as Excel shows them -- not "Sheet10" before "Sheet2".
            var sheets = new List<Sheet>();
            var parts = new List<string>();
            byte[] wb, rel;
            if (raw.TryGetValue("xl/workbook.xml", out wb) && raw.TryGetValue("xl/_rels/workbook.xml.rels", out rel))
            {
                var targets = new Dictionary<string, string>();
                using (var r = Reader(rel))
                    while (r.Read())
                        if (r.NodeType == XmlNodeType.Element && r.LocalName == "Relationship")
                        {
                            var id = r.GetAttribute("Id");
                            var target = r.GetAttribute("Target");
                            if (id != null && target != null)
                                targets[id] = target.StartsWith("/") ? target.TrimStart('/') : "xl/" + target;
                        }
                using (var r = Reader(wb))
                    while (r.Read())
                        if (r.NodeType == XmlNodeType.Element && r.LocalName == "sheet")
                        {
                            var name = r.GetAttribute("name") ?? "";
                            // state="veryHidden" counts as hidden too.
                            var state = r.GetAttribute("state") ?? "";
                            string rid = null;
                            bool go = r.MoveToFirstAttribute();
                            while (go)
                            {
                                // The sheet's r:id is matched by local name and a namespace ending
                                // in "/relationships", so whatever prefix the file binds to that
                                // namespace still matches.
                                if (r.LocalName == "id" && r.NamespaceURI.EndsWith("/relationships")) rid = r.Value;
                                go = r.MoveToNextAttribute();
                            }
                            r.MoveToElement();
                            string part;
                            // A sheet the rels do not name, or one whose part is already taken, is left
                            // out rather than added with no part and no rows.
                            if (rid != null && targets.TryGetValue(rid, out part) && raw.ContainsKey(part) &&
                                !parts.Contains(part, StringComparer.OrdinalIgnoreCase))
                            {
                                parts.Add(part);
                                sheets.Add(new Sheet { Name = name, Hidden = state == "hidden" || state == "veryHidden" });
                            }
                        }
            }
            // When there is no workbook, no rels, or no sheet resolves, the worksheet parts are
            // ordered by length first and then by name, so sheet2 comes before sheet10.
            if (parts.Count == 0)
                foreach (var name in raw.Keys.Where(k => k.StartsWith("xl/worksheets/", StringComparison.OrdinalIgnoreCase) &&
                                                         k.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                                         .OrderBy(k => k.Length).ThenBy(k => k, StringComparer.Ordinal))
                {
                    parts.Add(name);
                    sheets.Add(new Sheet { Name = Path.GetFileNameWithoutExtension(name) });
                }
            // When every sheet is hidden, all of them count as shown, so the file never comes back
            // empty just for being hidden.
            bool allHidden = sheets.All(s => s.Hidden);
            // A column the styles read as a date is turned back into one on the way in; a style sheet
            // that cannot be read leaves every column as NUMBERS.
            // A number format may carry quoted text: "dd" quoted away is not a date.
            List<bool> dates = null;
            byte[] st;
            if (raw.TryGetValue("xl/styles.xml", out st))
                try { dates = DateStyles(st); } catch (Exception) { dates = null; }
            // Shown tabs come first and hidden ones after; the return at the end puts them back in
            // workbook order.
            var order = Enumerable.Range(0, parts.Count).Where(i => !sheets[i].Hidden || allHidden).ToList();
            if (hidden && !allHidden) order.AddRange(Enumerable.Range(0, parts.Count).Where(i => sheets[i].Hidden));
            var filled = new List<Sheet>();
            int count = 0;
            long chars = 0;                                            // the budget: characters held, not how many sheets
            bool first = false;
            foreach (var i in order)
            {
                // The multi-sheet path sets truncated as soon as a sheet hits the row budget, and
                // no later sheet is added.
                if (truncated) break;
                filled.Add(sheets[i]);
                if (one)
                {
                    // The ledger reads the sheet its rows are in, not just the first one.
                    bool cut = false;
                    // Marks are kept only up to the first sheet that passes the test. Later sheets
                    // get one row each and no marks, and their Numeric stays null.
                    if (!first) sheets[i].Numeric = new List<List<bool>>();
                    // Once the sheet has been found, every later sheet is read only as far as its
                    // first row.
                    ReadSheet(raw[parts[i]], shared, dates, sheets[i].Rows, first ? 1 : maxRows,
                              maxCols, ref cut, ref chars, sheets[i].Numeric);
                    // The test decides whether this sheet is the one. If it is not, the next sheet
                    // is read in full instead.
                    if (!first) { sheets[i].Cut = cut; first = holds != null ? holds(sheets[i])
                                                            : sheets[i].Rows.Any(x => x.Count > 0); }
                }
                else
                {
                    // Rows with cells from earlier sheets come off this sheet's room.
                    ReadSheet(raw[parts[i]], shared, dates, sheets[i].Rows,
                              maxRows - count, maxCols, ref truncated, ref chars, null);
                    count += sheets[i].Rows.Count(x => x.Count > 0);
                }
            }
            // Workbook order, not the order the budget read them in.
            return filled.OrderBy(x => sheets.IndexOf(x)).ToList();
        }

        /// <summary>
        /// The sheets the file holds, for the importers -- each one's name and each one's cells, kept
        /// apart so a reader can read the sheet the operator asked for. Rows and cells are bounded by
        /// MaxRows, MaxCols and SheetCells; a file over them gives an error and no sheets.
        /// </summary>
        public static List<SheetRows> ReadSheets(string path, out string error)
        {
            error = "";
            var sheets = new List<SheetRows>();
            try
            {
                // The Stream overload, so a read that would not fit the budget is cut while it is read.
                var raw = Zip.Read(InvoiceImport.ReadShared(path, Budget),
                                   n => n.EndsWith(".xml", StringComparison.OrdinalIgnoreCase) ||
                                        n.EndsWith(".rels", StringComparison.OrdinalIgnoreCase), Budget);
                var shared = new List<string>();
                byte[] ss;
                if (raw.TryGetValue("xl/sharedStrings.xml", out ss))
                    using (var r = Reader(ss))
                        while (r.Read())
                            if (r.NodeType == XmlNodeType.Element && r.LocalName == "si") shared.Add(Text(r));
                var parts = new List<KeyValuePair<string, string>>();      // part -> sheet name
                byte[] wb, rel;
                if (raw.TryGetValue("xl/workbook.xml", out wb) && raw.TryGetValue("xl/_rels/workbook.xml.rels", out rel))
                {
                    var targets = new Dictionary<string, string>();
                    using (var r = Reader(rel))
                        while (r.Read())
                            if (r.NodeType == XmlNodeType.Element && r.LocalName == "Relationship")
                            {
                                var id = r.GetAttribute("Id");
                                var target = r.GetAttribute("Target");
                                if (id != null && target != null)
                                    targets[id] = target.StartsWith("/") ? target.TrimStart('/') : "xl/" + target;
                            }
                    using (var r = Reader(wb))
                        while (r.Read())
                            if (r.NodeType == XmlNodeType.Element && r.LocalName == "sheet")
                            {
                                var name = r.GetAttribute("name") ?? "";
                                string rid = null;
                                bool go = r.MoveToFirstAttribute();
                                while (go)
                                {
                                    if (r.LocalName == "id" && r.NamespaceURI.EndsWith("/relationships")) rid = r.Value;
                                    go = r.MoveToNextAttribute();
                                }
                                r.MoveToElement();
                                string part;
                                if (rid != null && targets.TryGetValue(rid, out part) && raw.ContainsKey(part))
                                    parts.Add(new KeyValuePair<string, string>(part, name));
                            }
                }
                // The fallback names are Sheet1, Sheet2 and so on in the order chosen here. This
                // match is case-sensitive, unlike the one in Sheets.
                if (parts.Count == 0)
                    parts = raw.Keys.Where(k => k.StartsWith("xl/worksheets/") && k.EndsWith(".xml"))
                               .OrderBy(k => k.Length).ThenBy(k => k)
                               .Select((k, i) => new KeyValuePair<string, string>(k, "Sheet" + (i + 1))).ToList();
                // One SheetCells count runs across every sheet in the file, not per sheet.
                long filled = 0;
                foreach (var p in parts)
                {
                    var s = new SheetRows { Name = p.Value };
                    ReadRows(raw[p.Key], shared, s, ref filled);
                    sheets.Add(s);
                }
            }
            catch (Exception ex)
            {
                error = ListReason(ex);
                // Any failure gives an error and an empty list, never a part of the sheets.
                sheets.Clear();
            }
            return sheets;
        }

        /// <summary>
        /// The message the picker gives when a sheet will not read -- a file too large says so,
        /// anything else gets ReadReason's words for a file that could not be read at all.
        /// </summary>
        internal static string ListReason(Exception ex)
        {
            var rp = ex as InvoiceImport.ReadProblem;
            // An out-of-memory error and an "invTooLarge" problem both report the file as too
            // large. Other exceptions go to ReadReason.
            if (ex is OutOfMemoryException || (rp != null && rp.Key == "invTooLarge")) return L.T("palTooLarge");
            return InvoiceImport.ReadReason(ex);
        }

        // Every ROW, shown or missing: the importer holds the caption cells where they are, and a
        // picked range still needs its caption X positions.
        private static void ReadRows(byte[] xml, List<string> shared, SheetRows s, ref long filled)
        {
            using (var r = Reader(xml))
            {
                List<string> current = null;
                List<bool> marks = null;
                int rowDepth = -1;
                while (r.Read())
                {
                    if (r.NodeType == XmlNodeType.EndElement)
                    {
                        if (r.Depth == rowDepth) { current = null; rowDepth = -1; }
                        continue;
                    }
                    if (r.NodeType != XmlNodeType.Element) continue;
                    if (current == null)
                    {
                        if (r.LocalName == "row")
                        {
                            var re = r.GetAttribute("r");
                            int line = 0;
                            bool named = re != null && int.TryParse(re, System.Globalization.NumberStyles.None,
                                                                    System.Globalization.CultureInfo.InvariantCulture, out line);
                            // A row with no usable r= goes right after the rows already held.
                            if (!named) line = s.Rows.Count + 1;        // blank lines keep their place
                            // A row numbered past Excel's last row ends the sheet here; the rows
                            // read so far are kept.
                            if (line > MaxRows || s.Rows.Count >= MaxRows) return;
                            // Bounded: a row labelled 1,048,576 on a single-cell sheet would otherwise
                            // pad a million empty rows.
                            if (named && line > s.Rows.Count && line - s.Rows.Count <= 65536)
                                while (s.Rows.Count < line - 1)
                                {
                                    s.Rows.Add(new List<string>());
                                    s.Numeric.Add(new List<bool>());
                                    if (++filled > Xlsx.SheetCells) throw new InvoiceImport.ReadProblem("palTooLarge");
                                }
                            var row = new List<string>();
                            var rowMarks = new List<bool>();
                            s.Rows.Add(row); s.Numeric.Add(rowMarks);
                            if (++filled > Xlsx.SheetCells) throw new InvoiceImport.ReadProblem("palTooLarge");
                            if (!r.IsEmptyElement) { current = row; marks = rowMarks; rowDepth = r.Depth; }
                        }
                        continue;
                    }
                    if (r.LocalName != "c" || r.Depth != rowDepth + 1) continue;
                    var rref = r.GetAttribute("r");
                    var t = r.GetAttribute("t") ?? "";
                    // With no r=, a cell goes into the next free column of the row.
                    int ci = current.Count;                             // no r= → next column (SpreadsheetML allows it)
                    if (rref != null)
                    {
                        int idx = ColIndex(rref);
                        // ColIndex gives -1 for a letter outside A-Z or a column past MaxCols, so
                        // such a cell is dropped whole.
                        if (idx < 0) continue;                          // a cell past column 16384 -- skipped
                        ci = idx;
                    }
                    string v = "";
                    bool numeric = false;
                    if (!r.IsEmptyElement)
                    {
                        int cd = r.Depth;
                        while (r.Read() && (r.NodeType != XmlNodeType.EndElement || r.Depth != cd))
                        {
                            if (r.NodeType != XmlNodeType.Element || r.Depth != cd + 1) continue;
                            if (r.LocalName == "v") { v = InnerText(r); numeric = true; }
                            else if (r.LocalName == "is") v = Text(r);
                        }
                    }
                    // A column past Excel's last one is dropped; a blank where a column was says so.
                    if (ci >= MaxCols) continue;
                    // The cells this write adds (the gap columns plus the cell itself) count
                    // toward SheetCells. Overwriting a column already present adds nothing.
                    if (ci >= current.Count && (filled += ci - current.Count + 1) > Xlsx.SheetCells)
                        throw new InvoiceImport.ReadProblem("palTooLarge");
                    while (current.Count < ci) { current.Add(""); marks.Add(false); }
                    // A shared-string index out of range, or one that does not parse, reads as
                    // blank instead of throwing.
                    if (t == "s") v = int.TryParse(v, out int si) && si >= 0 && si < shared.Count ? shared[si] : "";
                    // The value's own format, not the type it happens to print as -- "001" is a
                    // NUMBER cell too, and deciding by exact roundtrip would turn it into 1.
                    var mark = (t == "" || t == "n") && numeric && double.TryParse(v, System.Globalization.NumberStyles.Float,
                               System.Globalization.CultureInfo.InvariantCulture, out _);
                    if (ci < current.Count) { current[ci] = v; marks[ci] = mark; }
                    else { current.Add(v); marks.Add(mark); }       // gap columns keep their blanks
                }
            }
        }

        private static void ReadSheet(byte[] xml, List<string> shared, List<bool> dates, List<List<string>> rows, int room,
                                      int maxCols, ref bool truncated, ref long chars, List<List<bool>> marks = null)
        {
            using (var r = Reader(xml))
            {
                List<string> current = null;
                List<bool> mark = null;
                int rowDepth = -1;
                int next = 0;                  // the column where no r= attribute names one
                int kept = 0;                  // rows that carry cells, against the room
                while (r.Read())
                {
                    if (r.NodeType == XmlNodeType.EndElement)
                    {
                        if (r.Depth == rowDepth) { current = null; mark = null; rowDepth = -1; }
                        continue;
                    }
                    if (r.NodeType != XmlNodeType.Element) continue;
                    if (current == null)
                    {
                        if (r.LocalName == "row")
                        {
                            // The room counts only rows that end up with a kept cell, so a run of
                            // empty rows does not use up the budget. Once the room or Excel's last
                            // row is reached, the sheet is flagged truncated and reading stops.
                            if (kept >= room || rows.Count >= MaxRows) { truncated = true; return; }
                            // Rows are padded up to the row number the file gives, with the same bound
                            // as ReadRows.
                            int line;
                            var at = marks != null ? r.GetAttribute("r") : null;
                            // Padding happens only when marks are kept, which means only the
                            // one-sheet path places rows at their own row numbers. The multi-sheet
                            // path stacks rows as they come, so it never pads.
                            if (at != null && int.TryParse(at, System.Globalization.NumberStyles.None,
                                    System.Globalization.CultureInfo.InvariantCulture, out line) && line <= MaxRows &&
                                line - 1 - rows.Count <= 65536)
                                // The row MARKS grow with the rows too, so they stay aligned.
                                while (rows.Count < line - 1) { rows.Add(new List<string>()); marks.Add(new List<bool>()); }
                            var row = new List<string>();
                            rows.Add(row);
                            next = 0;
                            List<bool> marksRow = null;
                            if (marks != null) { marksRow = new List<bool>(); marks.Add(marksRow); }
                            if (!r.IsEmptyElement) { current = row; mark = marksRow; rowDepth = r.Depth; }
                        }
                        continue;
                    }
                    if (r.LocalName != "c" || r.Depth != rowDepth + 1) continue;
                    var rref = r.GetAttribute("r");
                    var t = r.GetAttribute("t") ?? "";
                    var sref = r.GetAttribute("s");
                    int col = next;
                    if (rref != null && rref.Length > 0 && char.IsLetter(rref[0]))
                    {
                        int ri = ColIndex(rref);
                        if (ri < 0) continue;                        // a column past the budget cannot be shown
                        col = ri;
                    }
                    next = col + 1;
                    string v = "";
                    if (!r.IsEmptyElement)
                    {
                        int cd = r.Depth;
                        while (r.Read() && (r.NodeType != XmlNodeType.EndElement || r.Depth != cd))
                        {
                            if (r.NodeType != XmlNodeType.Element || r.Depth != cd + 1) continue;
                            if (r.LocalName == "v") v = InnerText(r);
                            else if (r.LocalName == "is") v = Text(r);
                        }
                    }
                    if (col >= maxCols || col >= MaxCols) continue;
                    bool mk = false;
                    if (t == "s")
                    {
                        v = int.TryParse(v, out int si) && si >= 0 && si < shared.Count ? shared[si] : "";
                    }
                    else if (t == "" || t == "n")
                    {
                        // A number in a date-styled column becomes its date; any other number is
                        // marked numeric and written back through Number.
                        int si;
                        double num;
                        // Serials from 1 up to but not including 73051 become dates. Zero,
                        // negatives and anything later stay numbers through Number, so a small
                        // count in a date-styled column is not shown as a day in 1899. For
                        // example, 45000 gives 15/03/2023 and 45000.5 gives 15/03/2023 12:00.
                        if (dates != null && int.TryParse(sref, out si) && si >= 0 && si < dates.Count &&
                            dates[si] && double.TryParse(v, System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture, out num) && num >= 1 && num < 73051)
                        {
                            var d = DateTime.FromOADate(num);
                            // A whole serial carries no time of day, so the time part is left off;
                            // any fraction adds hours and minutes.
                            v = d.ToString(num == Math.Floor(num) ? "dd/MM/yyyy" : "dd/MM/yyyy HH:mm",
                                           CultureInfo.InvariantCulture);
                        }
                        else
                        {
                            mk = marks != null && double.TryParse(v, System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture, out _);
                            v = Number(v);
                        }
                    }
                    // Blank values are not stored, so they never pad a row out or count as
                    // characters.
                    if (v == "") continue;
                    // Over the character budget the read is stopped, the way every other budget here is.
                    if (v.Length > MaxCell) v = v.Substring(0, MaxCell);
                    // Cells are cut to Excel's longest cell before they count. Passing MaxChars
                    // across all sheets read in this call throws rather than truncating.
                    if ((chars += v.Length) > MaxChars) throw new InvoiceImport.ReadProblem("invTooLarge");
                    // A row is counted against the room on its first kept cell, so a row whose
                    // cells are all blank is added but never counted.
                    if (current.Count == 0) kept++;
                    while (current.Count < col) current.Add("");
                    if (col < current.Count) current[col] = v; else current.Add(v);
                    if (mark != null)
                    {
                        // Marks are per-row but cells can arrive out of place; pad to the row width.
                        while (mark.Count < current.Count) mark.Add(false);
                        // col is below current.Count here because the cell was just stored at col,
                        // and mark was padded to the row width the line before.
                        mark[col] = mk;
                    }
                }
            }
        }

        // Which cellXfs entries are dates, from numFmtId -- the file's own formats, else Excel's
        // built-in date formats.
        private static List<bool> DateStyles(byte[] xml)
        {
            var formats = new Dictionary<int, bool>();
            var styles = new List<bool>();
            using (var r = Reader(xml))
            {
                int xfDepth = -1;
                while (r.Read())
                {
                    if (r.NodeType == XmlNodeType.EndElement)
                    {
                        if (r.Depth == xfDepth) xfDepth = -1;
                        continue;
                    }
                    if (r.NodeType != XmlNodeType.Element) continue;
                    int id;
                    if (r.LocalName == "numFmt")
                    {
                        if (int.TryParse(r.GetAttribute("numFmtId"), out id))
                            formats[id] = DateFormat(r.GetAttribute("formatCode") ?? "");
                    }
                    else if (r.LocalName == "cellXfs")
                    {
                        // cellXfs is where xf entries are indexed by the cell s= attribute;
                        // cellStyleXfs xf entries are not read because only children of cellXfs
                        // are taken.
                        if (!r.IsEmptyElement) xfDepth = r.Depth;
                    }
                    else if (xfDepth >= 0 && r.Depth == xfDepth + 1 && r.LocalName == "xf")
                    {
                        // An xf with no numFmtId or a bad one counts as General (0), which is not
                        // a date.
                        if (!int.TryParse(r.GetAttribute("numFmtId") ?? "0", out id)) id = 0;
                        bool file;
                        // A format the file does not define is one of Excel's built-ins; these ids are dates.
                        styles.Add(formats.TryGetValue(id, out file) ? file
                                   : (id >= 14 && id <= 22) || (id >= 27 && id <= 36) ||
                                     (id >= 45 && id <= 47) || (id >= 50 && id <= 58));
                    }
                }
            }
            return styles;
        }

        // A format code is a date when a day or year letter is left once quoted text, bracketed
        // sections, escaped characters and padding are stripped.
        private static bool DateFormat(string code)
        {
            // Takes out quoted text, bracketed sections such as colours or [h], backslash escapes,
            // and _x or *x padding pairs, so only real format letters are left to test.
            code = System.Text.RegularExpressions.Regex.Replace(code ?? "", "\"[^\"]*\"|\\[[^\\]]*\\]|\\\\.|[_*].", "");
            // Only day or year letters count. A code with just hours, minutes or months ("hh:mm",
            // "mm") is not a date.
            return System.Text.RegularExpressions.Regex.IsMatch(code, "[dDyY]");
        }

        // A figure back to text. What does not parse, and anything of fifteen digits or more, is
        // returned as the file holds it; whole numbers lose their ".0"; other figures go through
        // decimal, or fifteen significant digits where decimal cannot hold them.
        public static string Number(string v)
        {
            double d;
            if (!double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return v;
            double mag = Math.Abs(d);
            // From 1e15 up, and for NaN, the text is returned as written, so long ids are not
            // rounded by the double.
            if (mag >= 1e15 || double.IsNaN(d)) return v;
            // A whole number drops its fraction: "12.0" gives "12". This runs only below 1e15, so
            // the cast to long cannot overflow.
            if (d == Math.Floor(d)) return ((long)d).ToString(CultureInfo.InvariantCulture);
            // Below 1e-9 the decimal form would lose digits, so such values take G15.
            if (mag >= 1e-9)
            {
                try
                {
                    string inv = ((decimal)d).ToString(CultureInfo.InvariantCulture);
                    // If the decimal form has no point, the file's own text is returned.
                    return inv.IndexOf('.') >= 0 ? inv : v;
                }
                catch (OverflowException)
                {
                    // fall through to the fifteen-digit form
                }
            }
            // For example, 1.23e-12 gives "1.23E-12".
            return d.ToString("G15", CultureInfo.InvariantCulture);      // 15 SIGNIFICANT
        }

        internal static XmlReader Reader(byte[] b)
        {
            var xs = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                IgnoreComments = true,
                IgnoreProcessingInstructions = true,
                CloseInput = true
            };
            return XmlReader.Create(new MemoryStream(b), xs);
        }

        private static string Text(XmlReader r)
        {
            if (r.IsEmptyElement) return "";
            var sb = new StringBuilder();
            int depth = r.Depth;
            int capture = -1;          // inside a <t>, at its own level
            int phonetic = -1;         // inside a <rPh> gloss, where katakana sits that no cell of ours ever carries
            while (r.Read())
            {
                if (r.NodeType == XmlNodeType.EndElement)
                {
                    if (r.Depth == depth) break;
                    if (r.Depth == capture) capture = -1;
                    if (r.Depth == phonetic) phonetic = -1;
                    continue;
                }
                if (r.NodeType == XmlNodeType.Element)
                {
                    if (r.IsEmptyElement) continue;
                    // The reading guide (<rPh><t>mizuyarikae</t>…</rPh>) is skipped whole: it adds
                    // katakana to a cell that had none.
                    if (r.LocalName == "rPh" && phonetic < 0) phonetic = r.Depth;
                    else if (r.LocalName == "t" && capture < 0) capture = r.Depth;
                    continue;
                }
                // Text is kept only inside a <t> and outside an <rPh>, so rich-text runs join
                // together and the reading guide adds nothing.
                if (capture >= 0 && phonetic < 0 &&
                    (r.NodeType == XmlNodeType.Text || r.NodeType == XmlNodeType.CDATA ||
                     r.NodeType == XmlNodeType.SignificantWhitespace)) sb.Append(r.Value);
            }
            return sb.ToString();
        }

        internal static string InnerText(XmlReader r)
        {
            if (r.IsEmptyElement) return "";
            var sb = new StringBuilder();
            // Reads to the element's own end tag and collects only text, CDATA and significant
            // whitespace; nested markup adds its text but no tags. An empty element gives "" and
            // the reader does not move.
            int depth = r.Depth;
            while (r.Read() && (r.NodeType != XmlNodeType.EndElement || r.Depth != depth))
                if (r.NodeType == XmlNodeType.Text || r.NodeType == XmlNodeType.CDATA ||
                    r.NodeType == XmlNodeType.SignificantWhitespace) sb.Append(r.Value);
            return sb.ToString();
        }

        internal static int ColIndex(string r)
        {
            int col = 0, i = 0;
            while (i < r.Length && char.IsLetter(r[i]))
            {
                int d = char.ToUpperInvariant(r[i]) - 'A' + 1;
                if (d < 1 || d > 26) return -1;
                col = col * 26 + d; i++;
                // The check runs inside the loop, so a long run of letters stops early, before col
                // can overflow.
                if (col > MaxCols) return -1;          // a reference past Excel's last column
            }
            // Column A gives 0. A reference with no leading letters gives -1 and is dropped.
            return col - 1;
        }

        // Cells carry invoice ids, supplier names, dates -- the ceilings keep a hostile workbook from
        // holding the RAM: Excel's last row, the longest cell Excel allows.
        public const int MaxRows = 1048576;
        private const int MaxCell = 32767;
        private const long MaxChars = 33554432;      // the whole read, in characters held
        public const long Budget = 67108864;         // what a workbook may hold when it is read
        public const int MaxCols = 16384;                   // Excel's last column (A..XFD)
        public const long SheetCells = 4000000;      // rows and cells ReadSheets may fill across the file

        public sealed class Sheet
        {
            public string Name = "";
            public bool Hidden;
            public List<List<string>> Rows = new List<List<string>>();
            // Which cells the workbook carries as NUMBERS -- a numeric row is matched on its figure,
            // not its glyphs.
            public List<List<bool>> Numeric;
            // The rows were cut at the ceiling -- the ledgers over THIS sheet are partial and say so.
            public bool Cut;
        }

        public sealed class SheetRows
        {
            public string Name = "";
            public bool DecimalComma;   // the file took the COMMA as its decimal separator
            public bool Cut;
            public List<List<string>> Rows = new List<List<string>>();
            // Which cells the workbook holds as NUMBERS, per row -- so a label the user saved as a
            // number reads the figure, not its glyphs.
            public List<List<bool>> Numeric = new List<List<bool>>();
        }
    }
}
