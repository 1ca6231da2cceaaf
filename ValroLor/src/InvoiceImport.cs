using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace ValroLor
{
    /// <summary>
    /// The reader every file import goes through: supplier invoices and parts lists (Read), lists
    /// of rows for the stock, customer and landed-cost imports (ListRows, TextLines), the other
    /// tables of the packing lists (OtherTables), and the Excel workbooks the program writes
    /// (WriteXlsx). It decides what a file is from its bytes, not its name, and hands it to the
    /// reader that knows it: Xlsx (workbooks), WordDocx (Word), PdfText (PDF), OLE DB (old .xls)
    /// or the delimited-text reader here. What it refuses it refuses with a ReadProblem whose
    /// message says why in the user's language.
    /// </summary>
    public static class InvoiceImport
    {
        // What one file may hold when it is read whole.
        public const long Budget = 64L * 1024 * 1024;
        // The lines of one invoice or parts list (a stock list is far longer).
        public const int MaxLines = 20000;
        // The bytes looked at to tell what a file is.
        private const int Head = 8000;

        /// <summary>A file the readers refuse; Key is the L text that says why.</summary>
        public sealed class ReadProblem : Exception
        {
            public string Key { get; private set; }
            public ReadProblem(string key, params object[] args) : base(args.Length > 0 ? L.F(key, args) : L.T(key)) { Key = key; }
        }

        /// <summary>One table of a file: a sheet, a Word table, or the rows of a text file.</summary>
        public sealed class Table
        {
            public string Name = "";
            public List<List<string>> Rows = new List<List<string>>();
            // Which cells the file holds as numbers, per row (may be shorter than Rows).
            public List<List<bool>> Numeric = new List<List<bool>>();
            // Rows were left out past the ceiling.
            public bool More;
            // The rows are a real table of a Word document, not lines of its paragraphs.
            public bool FromTable;
        }

        /// <summary>
        /// The list ListRows found: the rows of one sheet (or of a Word document's list tables),
        /// the sheet's name, and what was left out.
        /// </summary>
        public sealed class ListRead
        {
            public List<List<string>> Rows = new List<List<string>>();
            public string Sheet = "";
            public bool Truncated;
            internal List<List<bool>> Numeric;
            internal int Limit;
            internal readonly List<string> OtherSheets = new List<string>();
            internal readonly List<string> Skipped = new List<string>();

            /// <summary>
            /// The figure the workbook holds in that cell, when it holds one as a number (and the
            /// list was read with exact values).
            /// </summary>
            public bool Exact(int row, int col, out decimal value)
            {
                value = 0;
                if (Numeric == null || row < 0 || row >= Numeric.Count || row >= Rows.Count || col < 0 || col >= Numeric[row].Count
                    || col >= Rows[row].Count || !Numeric[row][col]) return false;
                return decimal.TryParse(Rows[row][col], NumberStyles.Float, CultureInfo.InvariantCulture, out value);
            }

            /// <summary>What the reader left out, each on a line of its own after a line break; "" when nothing was.</summary>
            public string Note()
            {
                var m = Messages();
                return m.Count == 0 ? "" : "\r\n" + string.Join("\r\n", m.ToArray());
            }

            /// <summary>The same, as a paragraph of its own after a blank line; "" when nothing was left out.</summary>
            public string Paragraph()
            {
                var m = Messages();
                return m.Count == 0 ? "" : "\r\n\r\n" + string.Join("\r\n", m.ToArray());
            }

            private List<string> Messages()
            {
                var m = new List<string>();
                if (Truncated) m.Add(L.F("invListCut", Limit.ToString("N0", CultureInfo.CurrentCulture)));
                if (OtherSheets.Count > 0) m.Add(L.F("invOtherSheets", Sheet, Names(OtherSheets)));
                if (Skipped.Count > 0) m.Add(L.F("invListSkipped", Names(Skipped)));
                return m;
            }
        }

        // "a", "b", "c" and 4 more
        private static string Names(List<string> items)
        {
            string shown = string.Join(", ", items.Take(3).Select(x => "\"" + (x.Length > 40 ? x.Substring(0, 39) + "…" : x) + "\"").ToArray());
            return items.Count > 3 ? shown + " " + L.F("invAndMore", items.Count - 3) : shown;
        }

        // ------------------------------------------------------------------
        // Files

        /// <summary>The file opened for reading while other programs (Excel) keep it open.</summary>
        public static FileStream OpenShared(string path)
        {
            return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 65536);
        }

        /// <summary>The whole file, read shared; a file over max bytes is refused as too large.</summary>
        public static byte[] ReadShared(string path, long max)
        {
            using (FileStream s = OpenShared(path))
            {
                if (s.Length > max) throw new ReadProblem("invTooLarge");
                var b = new byte[s.Length];
                int at = 0, got;
                while (at < b.Length && (got = s.Read(b, 0, b.Length - at)) > 0) at += got;
                if (at < b.Length) Array.Resize(ref b, at);
                return b;
            }
        }

        private static byte[] Start(string path, out int got)
        {
            var head = new byte[Head];
            using (FileStream s = OpenShared(path))
            {
                got = 0;
                int k;
                while (got < head.Length && (k = s.Read(head, got, head.Length - got)) > 0) got += k;
            }
            return head;
        }

        public static bool IsZip(byte[] b, int n)
        {
            return n >= 4 && b[0] == 'P' && b[1] == 'K' && ((b[2] == 3 && b[3] == 4) || (b[2] == 5 && b[3] == 6));
        }

        private static bool IsOle(byte[] b, int n)
        {
            return n >= 8 && b[0] == 0xD0 && b[1] == 0xCF && b[2] == 0x11 && b[3] == 0xE0 && b[4] == 0xA1 && b[5] == 0xB1 && b[6] == 0x1A && b[7] == 0xE1;
        }

        /// <summary>
        /// What an OLE2 (compound) file holds, from its directory: "word" (a binary .doc),
        /// "excel" (a .xls), "encrypted" (an Office file locked by a password) or "ole" for any
        /// other. null when the bytes are not an OLE2 file (a zip package, for one).
        /// </summary>
        public static string OleKind(byte[] b)
        {
            if (b == null || b.Length < 512 || !IsOle(b, b.Length)) return null;
            bool word = false, excel = false, encrypted = false;
            // Directory entries are 128 bytes each and start on sector boundaries, which are all
            // multiples of 128 after the 512-byte header: name (UTF-16), name length, entry type.
            for (int p = 512; p + 128 <= b.Length; p += 128)
            {
                int len = b[p + 64] | (b[p + 65] << 8), type = b[p + 66];
                if (len < 4 || len > 64 || (len & 1) != 0 || (type != 1 && type != 2)) continue;
                string name = Encoding.Unicode.GetString(b, p, len - 2);
                if (name == "WordDocument") word = true;
                else if (name == "Workbook" || name == "Book") excel = true;
                else if (name == "EncryptedPackage") encrypted = true;
            }
            return encrypted ? "encrypted" : word ? "word" : excel ? "excel" : "ole";
        }

        private static bool IsOpenDocument(byte[] b, int n)
        {
            // An OpenDocument package starts with its uncompressed "mimetype" entry.
            return n >= 60 && Encoding.ASCII.GetString(b, 30, 8) == "mimetype"
                && Encoding.ASCII.GetString(b, 38, Math.Min(n - 38, 80)).Contains("opendocument");
        }

        private static bool SpreadsheetName(string path)
        {
            string e = (Path.GetExtension(path ?? "") ?? "").ToLowerInvariant();
            return e == ".xls" || e == ".xlsx" || e == ".xlsm";
        }

        /// <summary>
        /// Why the bytes are not a text table, as an L key: a picture, a rich-text or web page, or
        /// a binary file. null for text.
        /// </summary>
        private static string NotText(byte[] b, int n, string path)
        {
            Func<string, bool> at = sig => n >= sig.Length && Enumerable.Range(0, sig.Length).All(i => b[i] == sig[i]);
            if ((n >= 3 && b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF) || (n >= 4 && b[0] == 0x89 && at("\u0089PNG")) || at("GIF8")
                || at("II*\0") || at("MM\0*") || (at("RIFF") && n >= 12 && Encoding.ASCII.GetString(b, 8, 4) == "WEBP")
                || (n >= 12 && Encoding.ASCII.GetString(b, 4, 4) == "ftyp" && "heic heix mif1 avif".Contains(Encoding.ASCII.GetString(b, 8, 4)))
                || (at("BM") && n >= 18 && b[15] == 0 && b[16] == 0 && b[17] == 0 && (b[14] == 12 || b[14] == 40 || b[14] == 56 || b[14] == 108 || b[14] == 124)))
                return "invPicture";
            if (at("{\\rtf")) return "invRtf";
            if (IsZip(b, n) || IsOle(b, n) || PalPdfList.IsPdf(b, n)) return "invNotTable";
            if (Utf16(b, n) == 0)
            {
                for (int i = 0; i < n; i++) if (b[i] == 0) return "invNotTable";
                if (SpreadsheetName(path))
                {
                    int bom = n >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF ? 3 : 0;
                    string start = Encoding.ASCII.GetString(b, bom, Math.Min(n, 512) - bom).TrimStart(' ', '\r', '\n', '\t');
                    if (start.StartsWith("<")) return "invWebPage";
                }
            }
            return null;
        }

        // 1: UTF-16 little-endian, 2: big-endian, 0: neither (by its byte order mark, or by the
        // zero bytes that ASCII text in UTF-16 carries every other byte).
        private static int Utf16(byte[] b, int n)
        {
            if (n >= 2 && b[0] == 0xFF && b[1] == 0xFE) return 1;
            if (n >= 2 && b[0] == 0xFE && b[1] == 0xFF) return 2;
            int pairs = n / 2, odd = 0, even = 0;
            for (int i = 0; i + 1 < n; i += 2) { if (b[i] == 0) even++; if (b[i + 1] == 0) odd++; }
            if (pairs >= 2 && odd > pairs * 0.3 && even < pairs * 0.05) return 1;
            if (pairs >= 2 && even > pairs * 0.3 && odd < pairs * 0.05) return 2;
            return 0;
        }

        // Text in whatever encoding it came: its byte order mark, UTF-16 without one, UTF-8, or
        // else the PC's own code page (CSV files Excel saves).
        private static string Decode(byte[] b)
        {
            if (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF) return new UTF8Encoding(false).GetString(b, 3, b.Length - 3);
            int u = Utf16(b, Math.Min(b.Length, Head));
            int bom = b.Length >= 2 && ((b[0] == 0xFF && b[1] == 0xFE) || (b[0] == 0xFE && b[1] == 0xFF)) ? 2 : 0;
            if (u == 1) return Encoding.Unicode.GetString(b, bom, b.Length - bom);
            if (u == 2) return Encoding.BigEndianUnicode.GetString(b, bom, b.Length - bom);
            try { return new UTF8Encoding(false, true).GetString(b); }
            catch (DecoderFallbackException) { return Encoding.Default.GetString(b); }
        }

        private static string[] SplitLines(string text)
        {
            return text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        }

        // A cell as the imports keep it: every control character (a tab, a line break, a NUL)
        // becomes one space, and the ends are trimmed.
        private static string Clean(string s)
        {
            var sb = new StringBuilder((s ?? "").Length);
            foreach (char ch in s ?? "") sb.Append(char.IsControl(ch) ? ' ' : ch);
            return sb.ToString().Trim();
        }

        // The separator of a text table: of tab, semicolon, pipe and comma (outside quotes), the
        // one the first lines use most; ties go to the earlier one. A text with none is read as
        // one column (tab).
        private static char Separator(IEnumerable<string> lines)
        {
            char[] candidates = { '\t', ';', '|', ',' };
            var counts = new int[candidates.Length];
            foreach (string line in lines.Where(l => l.Trim() != "").Take(50))
            {
                bool quoted = false;
                foreach (char ch in line)
                {
                    if (ch == '"') quoted = !quoted;
                    else if (!quoted) { int k = Array.IndexOf(candidates, ch); if (k >= 0) counts[k]++; }
                }
            }
            return candidates[Array.IndexOf(counts, counts.Max())];
        }

        // Rows of a delimited text. A quote opens a quoted cell only at the start of the cell; a
        // quoted cell may hold the separator and line breaks, and "" in it is one quote.
        private static List<List<string>> Delimited(string[] lines, char sep, int max, out bool more)
        {
            more = false;
            var rows = new List<List<string>>();
            var row = new List<string>();
            var cell = new StringBuilder();
            bool quoted = false, wasQuoted = false;
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i];
                for (int j = 0; j < line.Length; j++)
                {
                    char ch = line[j];
                    if (quoted)
                    {
                        if (ch == '"' && j + 1 < line.Length && line[j + 1] == '"') { cell.Append('"'); j++; }
                        else if (ch == '"') quoted = false;
                        else cell.Append(ch);
                    }
                    else if (ch == '"' && cell.ToString().Trim() == "" && !wasQuoted) { cell.Length = 0; quoted = wasQuoted = true; }
                    else if (ch == sep) { row.Add(cell.ToString().Trim()); cell.Length = 0; wasQuoted = false; }
                    else cell.Append(ch);
                }
                if (quoted && i + 1 < lines.Length) { cell.Append('\n'); continue; }
                quoted = false;
                row.Add(cell.ToString().Trim()); cell.Length = 0; wasQuoted = false;
                // The last line of a file that ends with a line break is not a row.
                if (i == lines.Length - 1 && row.Count == 1 && row[0] == "") break;
                if (rows.Count >= max) { more = true; break; }
                rows.Add(row);
                row = new List<string>();
            }
            return rows;
        }

        // ------------------------------------------------------------------
        // Old Excel (.xls): through the OLE DB provider Office installs, which a PC may not have.

        private static List<Table> ReadXls(string path, int max)
        {
            var tables = new List<Table>();
            try
            {
                var cs = new OleDbConnectionStringBuilder { Provider = "Microsoft.ACE.OLEDB.12.0", DataSource = path };
                cs["Extended Properties"] = "Excel 8.0;HDR=NO;IMEX=1";
                using (var cn = new OleDbConnection(cs.ConnectionString))
                {
                    cn.Open();
                    DataTable schema = cn.GetOleDbSchemaTable(OleDbSchemaGuid.Tables, null);
                    foreach (DataRow sheet in schema.Rows)
                    {
                        string name = Convert.ToString(sheet["TABLE_NAME"], CultureInfo.InvariantCulture);
                        // Sheets end in $; other tables are named ranges.
                        if (!name.TrimEnd('\'').EndsWith("$")) continue;
                        var t = new Table { Name = name.Trim('\'').TrimEnd('$') };
                        using (var cmd = new OleDbCommand("SELECT * FROM [" + name.Replace("]", "]]") + "]", cn))
                        using (OleDbDataReader rd = cmd.ExecuteReader())
                            while (rd.Read())
                            {
                                if (t.Rows.Count >= max) { t.More = true; break; }
                                var cells = new List<string>();
                                var marks = new List<bool>();
                                for (int c = 0; c < rd.FieldCount; c++)
                                {
                                    object v = rd.GetValue(c);
                                    bool number = v is double || v is decimal || v is int || v is float;
                                    cells.Add(v == null || v is DBNull ? ""
                                        : v is DateTime ? ((DateTime)v).ToString(((DateTime)v).TimeOfDay == TimeSpan.Zero ? "dd/MM/yyyy" : "dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture)
                                        : number ? Xlsx.Number(Convert.ToDouble(v, CultureInfo.InvariantCulture).ToString("R", CultureInfo.InvariantCulture))
                                        : Convert.ToString(v, CultureInfo.InvariantCulture));
                                    marks.Add(number);
                                }
                                while (cells.Count > 0 && cells[cells.Count - 1] == "") { cells.RemoveAt(cells.Count - 1); marks.RemoveAt(marks.Count - 1); }
                                t.Rows.Add(cells);
                                t.Numeric.Add(marks);
                            }
                        tables.Add(t);
                    }
                }
            }
            catch (ReadProblem) { throw; }
            catch (OutOfMemoryException) { throw new ReadProblem("invTooLarge"); }
            catch (Exception) { throw new ReadProblem("invXlsNoReader"); }
            return tables;
        }

        // A compound file that is not a workbook the program can read says what it is.
        private static ReadProblem OleProblem(string kind, string path)
        {
            if (kind == "word") return new ReadProblem("invOldWord");
            return new ReadProblem(WordDocx.IsWordName(path) || WordDocx.IsOldWordName(path) ? "invWordProtected" : "invXlsNoReader");
        }

        // ------------------------------------------------------------------
        // Lists: the stock, customer and landed-cost imports

        /// <summary>
        /// The list a workbook or Word document holds: the first visible sheet with rows (the
        /// other sheets with rows are named in the note), or the Word document's list tables. null
        /// for a text file, whose lines TextLines gives. Files that are no list are refused.
        /// exact keeps which workbook cells are numbers, for ListRead.Exact.
        /// </summary>
        public static ListRead ListRows(string path, int maxRows)
        {
            return ListRows(path, maxRows, false);
        }

        public static ListRead ListRows(string path, int maxRows, bool exact)
        {
            int n;
            byte[] head = Start(path, out n);
            if (IsZip(head, n))
            {
                if (IsOpenDocument(head, n)) throw new ReadProblem("invOpenDocument");
                WordDocx.Document word = WordDocx.IsWordName(path) ? WordDocx.TryRead(path) : null;
                if (word == null)
                {
                    bool cut;
                    List<Xlsx.Sheet> sheets = Xlsx.Sheets(path, maxRows, Xlsx.MaxCols, out cut, false, true);
                    if (sheets.Count > 0)
                    {
                        var list = new ListRead { Limit = maxRows };
                        Xlsx.Sheet found = sheets.FirstOrDefault(s => s.Rows.Any(r => r.Count > 0));
                        if (found == null) return list;
                        list.Rows = found.Rows;
                        list.Sheet = found.Name;
                        list.Truncated = found.Cut;
                        list.Numeric = exact ? found.Numeric : null;
                        list.OtherSheets.AddRange(sheets.Where(s => s != found && s.Rows.Any(r => r.Count > 0)).Select(s => s.Name));
                        return list;
                    }
                    word = WordDocx.TryRead(path);
                    if (word == null) throw new ReadProblem("invListNotText");
                }
                if (word.Damaged) throw new ReadProblem("invDamaged");
                var read = new ListRead { Limit = maxRows, Truncated = word.Truncated };
                List<Table> tables = WordDocx.ListTables(word);
                foreach (List<string> row in tables.SelectMany(t => t.Rows))
                {
                    if (read.Rows.Count >= maxRows) { read.Truncated = true; break; }
                    read.Rows.Add(row);
                }
                // The lines of the document that are not in the list tables were left out.
                Func<List<string>, string> text = row => string.Join(" ", row.Where(c => !string.IsNullOrWhiteSpace(c)).Select(c => c.Trim()).ToArray());
                var kept = new Dictionary<string, int>();
                foreach (string t in tables.SelectMany(t => t.Rows).Select(text)) { int k; kept.TryGetValue(t, out k); kept[t] = k + 1; }
                foreach (string t in WordDocx.Tables(word).SelectMany(x => x.Rows).Select(text))
                {
                    int k;
                    if (kept.TryGetValue(t, out k) && k > 0) kept[t] = k - 1;
                    else if (t != "") read.Skipped.Add(t);
                }
                return read;
            }
            if (IsOle(head, n))
            {
                string kind = OleKind(ReadShared(path, Budget));
                if (kind != "excel") throw OleProblem(kind, path);
                List<Table> filled = ReadXls(path, maxRows).Where(t => t.Rows.Any(r => r.Count > 0)).ToList();
                if (filled.Count > 1) throw new ReadProblem("invXlsSheets", string.Join(", ", filled.Select(t => t.Name).ToArray()));
                var list = new ListRead { Limit = maxRows };
                if (filled.Count == 1)
                {
                    list.Rows = filled[0].Rows;
                    list.Sheet = filled[0].Name;
                    list.Truncated = filled[0].More;
                    list.Numeric = exact ? filled[0].Numeric : null;
                }
                return list;
            }
            string why = NotText(head, n, path);
            if (why != null) throw new ReadProblem(why == "invNotTable" ? "invListNotText" : why);
            return null;
        }

        /// <summary>The lines of a text file, whatever its encoding; control characters become spaces.</summary>
        public static string[] TextLines(string path)
        {
            byte[] b = ReadShared(path, Budget);
            string why = NotText(b, Math.Min(b.Length, Head), path);
            if (why != null) throw new ReadProblem(why == "invNotTable" ? "invListNotText" : why);
            string[] lines = SplitLines(Decode(b));
            for (int i = 0; i < lines.Length; i++)
            {
                var sb = new StringBuilder(lines[i].Length);
                foreach (char ch in lines[i]) sb.Append(ch != '\t' && char.IsControl(ch) ? ' ' : ch);
                lines[i] = sb.ToString();
            }
            return lines;
        }

        /// <summary>A row as one tab-separated line; a cell holding a tab, a quote or a line break is quoted.</summary>
        public static string QuotedLine(List<string> row)
        {
            return string.Join("\t", (row ?? new List<string>()).Select(c =>
            {
                c = c ?? "";
                return c.IndexOfAny(new[] { '\t', '"', '\r', '\n' }) >= 0 ? "\"" + c.Replace("\"", "\"\"") + "\"" : c;
            }).ToArray());
        }

        /// <summary>
        /// The tables of a file that is neither a zip package nor a PDF: the sheets of an old .xls,
        /// or the rows of a delimited text (sep is its separator; '\0' for a workbook).
        /// </summary>
        public static List<Table> OtherTables(string path, out char sep)
        {
            sep = '\0';
            int n;
            byte[] head = Start(path, out n);
            if (IsOle(head, n))
            {
                string kind = OleKind(ReadShared(path, Budget));
                if (kind != "excel") throw OleProblem(kind, path);
                return ReadXls(path, Xlsx.MaxRows);
            }
            string why = NotText(head, n, path);
            if (why != null) throw new ReadProblem(why);
            string[] lines = SplitLines(Decode(ReadShared(path, Budget)));
            sep = Separator(lines);
            bool more;
            var t = new Table { Rows = Delimited(lines, sep, Xlsx.MaxRows, out more) };
            t.More = more;
            foreach (List<string> row in t.Rows)
                for (int i = 0; i < row.Count; i++) row[i] = Clean(row[i]);
            return new List<Table> { t };
        }

        // ------------------------------------------------------------------
        // Invoices and parts lists

        /// <summary>
        /// A supplier's invoice, quotation or parts list, whatever its format: its lines, its
        /// rows of cells, the lines that carry a part reference and the company block above the
        /// table. Never throws: a file that cannot be read comes back with Error set. A picture or
        /// a scanned PDF comes back without error but Scanned (its text needs OCR); a picture that
        /// does not open, or a PDF with neither text nor a scanned page, says so (invPicture,
        /// invScanned).
        /// </summary>
        public static ImportResult Read(string path)
        {
            var r = new ImportResult();
            try
            {
                List<string> raw;
                List<List<string>> rows = Rows(path, r, out raw);
                Fill(r, rows, raw);
            }
            catch (Exception ex)
            {
                r.Error = ReadReason(ex);
                r.Lines.Clear(); r.CellLines.Clear(); r.RawLines.Clear();
            }
            return r;
        }

        private static List<List<string>> Rows(string path, ImportResult r, out List<string> raw)
        {
            raw = null;
            int n;
            byte[] head = Start(path, out n);
            if (IsZip(head, n))
            {
                if (IsOpenDocument(head, n)) throw new ReadProblem("invOpenDocument");
                WordDocx.Document word = WordDocx.IsWordName(path) ? WordDocx.TryRead(path) : null;
                if (word == null)
                {
                    bool cut;
                    // The visible sheets, one after the other (all of them when every one is hidden).
                    List<Xlsx.Sheet> sheets = Xlsx.Sheets(path, MaxLines, Xlsx.MaxCols, out cut);
                    if (sheets.Count > 0)
                    {
                        r.Truncated = cut;
                        return sheets.SelectMany(s => s.Rows).ToList();
                    }
                    word = WordDocx.TryRead(path);
                    if (word == null) throw new ReadProblem("invNotTable");
                }
                if (word.Damaged) throw new ReadProblem("invDamaged");
                r.Truncated = word.Truncated;
                return WordDocx.Tables(word).SelectMany(t => t.Rows).ToList();
            }
            if (IsOle(head, n))
            {
                string kind = OleKind(ReadShared(path, Budget));
                if (kind == "encrypted") r.Protected = true;
                if (kind != "excel") throw OleProblem(kind, path);
                List<Table> filled = ReadXls(path, MaxLines).Where(t => t.Rows.Any(x => x.Count > 0)).ToList();
                if (filled.Count > 1) throw new ReadProblem("invXlsSheets", string.Join(", ", filled.Select(t => t.Name).ToArray()));
                r.Truncated = filled.Any(t => t.More);
                return filled.SelectMany(t => t.Rows).ToList();
            }
            if (PalPdfList.IsPdf(head, n))
            {
                bool scanned, locked, partial;
                List<PdfRow> pdf = PdfText.Rows(path, out scanned, out locked, out partial);
                if (locked) { r.Protected = true; throw new ReadProblem("invProtected"); }
                if (pdf.Count == 0 && partial) throw new ReadProblem("invPdfHeavy");
                // No text and no scanned page that OCR could read.
                if (pdf.Count == 0 && !scanned) throw new ReadProblem("invScanned");
                r.Truncated = partial;
                // Pages without text are pictures: the OCR reader takes them from here.
                r.Scanned = r.OcrReviewNeeded = scanned;
                raw = pdf.Select(x => x.Text).ToList();
                return pdf.Select(x => x.Cells.Select(c => c.Text).ToList()).ToList();
            }
            string why = NotText(head, n, path);
            // A photo or a scan has no text of its own: the OCR reader takes it from here, when the
            // picture opens at all.
            if (why == "invPicture" && Picture(path)) { r.Scanned = r.OcrReviewNeeded = true; return new List<List<string>>(); }
            if (why != null) throw new ReadProblem(why);
            string[] lines = SplitLines(Decode(ReadShared(path, Budget)));
            bool more;
            List<List<string>> cells = Delimited(lines, Separator(lines), MaxLines, out more);
            r.Truncated = more;
            raw = lines.Take(MaxLines).ToList();
            return cells;
        }

        private static bool Picture(string path)
        {
            try { using (FileStream s = OpenShared(path)) using (System.Drawing.Image.FromStream(s)) return true; }
            catch (Exception ex) when (ex is ArgumentException || ex is OutOfMemoryException || ex is System.Runtime.InteropServices.ExternalException) { return false; }
        }

        private static readonly Regex TotalLine = new Regex(@"^(?:total|subtotal|grand total|net total|TVA|VAT)\b", RegexOptions.IgnoreCase);

        private static void Fill(ImportResult r, List<List<string>> rows, List<string> raw)
        {
            var cells = new List<List<string>>();
            foreach (List<string> row in rows)
            {
                List<string> c = row.Select(Clean).ToList();
                while (c.Count > 0 && c[c.Count - 1] == "") c.RemoveAt(c.Count - 1);
                if (c.Count == 0) continue;
                if (cells.Count >= MaxLines) { r.Truncated = true; break; }
                cells.Add(c);
                r.CellLines.Add(string.Join("\t", c.ToArray()));
            }
            foreach (string line in raw ?? r.CellLines)
            {
                string s = new string(line.Select(ch => ch != '\t' && char.IsControl(ch) ? ' ' : ch).ToArray());
                if (s.Trim() != "") r.RawLines.Add(s);
            }
            // The lines with a part reference: under a reference column when the table names one,
            // else every line where one is found.
            int header = cells.FindIndex(c => c.Any(IsRefHeader)), column = header >= 0 ? cells[header].FindIndex(IsRefHeader) : -1;
            int first = -1;
            for (int i = header + 1; i < cells.Count; i++)
            {
                List<string> c = cells[i];
                string text = string.Join(" ", c.Where(x => x != "").ToArray());
                if (header >= 0)
                {
                    int again = c.FindIndex(IsRefHeader);
                    if (again >= 0) { column = again; continue; }
                    string reference = column < c.Count ? c[column] : "";
                    if (!reference.Any(char.IsDigit) || TotalLine.IsMatch(reference)) continue;
                    r.Lines.Add("#" + (r.Lines.Count + 1).ToString(CultureInfo.InvariantCulture) + "\t" + reference + "\t" + text);
                }
                else
                {
                    List<string> found = Candidates(text, true).Distinct(StringComparer.Ordinal).ToList();
                    if (found.Count == 0) continue;
                    if (first < 0) first = i;
                    r.Lines.Add("#" + (r.Lines.Count + 1).ToString(CultureInfo.InvariantCulture) + "\t" + (found.Count == 1 ? found[0] + "\t" : "") + text);
                }
            }
            // The seller: the first lines of the document, above its table.
            int top = header >= 0 ? header : first >= 0 ? first : Math.Min(cells.Count, 8);
            r.Seller = string.Join("\n", cells.Take(Math.Min(top, 8)).Select(c => string.Join("  ", c.Where(x => x != "").ToArray())).ToArray());
            if (r.CellLines.Count == 0 && r.RawLines.Count == 0 && !r.Scanned && !r.Protected) r.Error = L.T("invNothing");
        }

        /// <summary>The first line of a seller block: the company's name.</summary>
        public static string SellerName(string block)
        {
            return SplitLines(block ?? "").Select(l => l.Trim()).FirstOrDefault(l => l != "") ?? "";
        }

        /// <summary>The text with every line break as CR LF.</summary>
        public static string Crlf(string s)
        {
            return string.Join("\r\n", SplitLines(s ?? ""));
        }

        // ------------------------------------------------------------------
        // References

        // Column titles of the part reference, in the languages the suppliers write.
        private static readonly Regex RefHeader = new Regex(
            @"^(?:(?:spare\s*)?part\s*(?:no|n°|nº|nr|num(?:ber)?|#|code|ref(?:erence)?)|parts?\s*number|p\s*/\s*n|pn|part|oem(?:\s*(?:no|n°|nr|number|ref|code|part\s*(?:no|number)))?|" +
            @"ref(?:erence)?(?:\s*(?:no|n°|nº|#|number))?|r[ée]f(?:[ée]rence)?s?(?:\s*(?:pi[èe]ce|article|produit|fournisseur|constructeur))?|" +
            @"(?:item|article|product|material)\s*code|(?:article|product|material)\s*(?:no|n°|number|ref)|art(?:icle)?\.?\s*(?:no|nr|n°)|artikel(?:nummer|nr|-nr)?|teile?(?:nummer|-?nr)|sachnummer|bestellnummer|" +
            @"referencia|n[uú]mero\s*de\s*(?:pieza|parte|referencia)|c[oó]digo(?:\s*de\s*(?:pieza|art[ií]culo))?|code|零件号|零件编号|配件号|零件编码|物料号|物料编码|货号|型号|图号|编号)$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>A column title that names the part reference ("Part No.", "Référence", "零件号" …).</summary>
        public static bool IsRefHeader(string text)
        {
            string t = Regex.Replace((text ?? "").Trim().TrimEnd(':', '：', '.', ' ').Replace('.', ' ').Replace('_', ' '), @"\s+", " ");
            return t.Length > 0 && t.Length <= 40 && RefHeader.IsMatch(t);
        }

        // Runs of letters and digits, joined by single - . / _ ; and Bosch-style spaced numbers.
        private static readonly Regex Token = new Regex(@"(?<![\p{L}\p{N}])\d (?:\d{3} ){2}\d{3}(?![\p{L}\p{N}])|[\p{L}\p{N}](?:[\p{L}\p{N}]|[-./_](?=[\p{L}\p{N}]))*");
        private static readonly Regex Noise = new Regex(@"\S+@\S+|(?:https?://|www\.)\S+", RegexOptions.IgnoreCase);
        private static readonly Regex DateLike = new Regex(@"^(?:\d{1,2}[./-]\d{1,2}[./-](?:\d{2}|\d{4})|\d{4}[./-]\d{1,2}[./-]\d{1,2})$");
        private static readonly Regex Amount = new Regex(@"^(?:\d{1,3}(?:,\d{3})+(?:\.\d+)?|\d{1,3}(?:\.\d{3})+,\d+|\d+[.,]\d{1,2}|\d{1,3}[.,]\d{3})$");

        /// <summary>
        /// The part references in a text, in the order they stand, as written. strict: letters
        /// and digits with four digits or more (or three in six characters); otherwise any token
        /// of three characters with a digit. Dates, amounts, e-mail and web addresses are not
        /// references.
        /// </summary>
        public static List<string> Candidates(string text, bool strict)
        {
            var found = new List<string>();
            foreach (Match m in Token.Matches(Noise.Replace(text ?? "", " ")))
            {
                string t = m.Value;
                if (t.Length > 40 || DateLike.IsMatch(t) || Amount.IsMatch(t)) continue;
                int digits = t.Count(char.IsDigit), alnum = t.Count(char.IsLetterOrDigit);
                if (strict ? digits >= 4 || (digits >= 3 && alnum >= 6) : digits >= 1 && alnum >= 3) found.Add(t);
            }
            return found;
        }

        /// <summary>
        /// The references of one cell: its candidates, and the whole cell when it is one
        /// reference written with spaces ("VOE 11110175").
        /// </summary>
        public static IEnumerable<string> CellCandidates(string cell)
        {
            List<string> found = Candidates(cell, true);
            string whole = (cell ?? "").Trim();
            if (whole.IndexOf(' ') > 0 && whole.Count(char.IsDigit) >= 4 && Regex.IsMatch(whole, @"^[A-Z0-9][A-Z0-9 ./-]*[A-Z0-9]$") && !found.Contains(whole))
                found.Add(whole);
            return found;
        }

        // A figure: a number, or a part reference.
        private static readonly Regex Figure = new Regex(@"^[-+]?(?:\d{1,3}(?:[ .,'\u00A0\u202F]\d{3})+|\d+)(?:[.,]\d+)?\s*%?$");

        /// <summary>
        /// A row of a list rather than a title or a note: a figure (a quantity, a price or a
        /// reference) beside at least one other filled cell. columns, when given, are the only
        /// cells where the figure counts.
        /// </summary>
        public static bool FigureRow(List<string> row, ICollection<int> columns)
        {
            int filled = 0;
            bool figure = false;
            for (int i = 0; i < (row == null ? 0 : row.Count); i++)
            {
                string c = (row[i] ?? "").Trim();
                if (c == "") continue;
                filled++;
                if ((columns == null || columns.Contains(i)) && (Figure.IsMatch(c) || Candidates(c, true).Count > 0)) figure = true;
            }
            return figure && filled >= 2;
        }

        // ------------------------------------------------------------------
        // Workbooks written

        /// <summary>Excel's letters for a 0-based column: 0 = A, 26 = AA.</summary>
        public static string Col(int c)
        {
            string s = "";
            for (c++; c > 0; c = (c - 1) / 26) s = (char)('A' + (c - 1) % 26) + s;
            return s;
        }

        /// <summary>
        /// A workbook of plain text sheets: one tab per entry, one row per array. heads gives,
        /// sheet by sheet, the 0-based row of the column titles (set in bold, kept in view and
        /// filtered); a sheet without one, or with -1, has none. Columns are as wide as their
        /// text, within reason.
        /// </summary>
        public static void WriteXlsx(string path, List<KeyValuePair<string, List<string[]>>> sheets, int[] heads = null)
        {
            var book = new XlsxBook();
            for (int i = 0; i < sheets.Count; i++)
            {
                XSheet sheet = book.Add(sheets[i].Key);
                List<string[]> rows = sheets[i].Value ?? new List<string[]>();
                int head = heads != null && i < heads.Length && heads[i] < rows.Count ? heads[i] : -1;
                var widths = new Dictionary<int, int>();
                for (int r = 0; r < rows.Count; r++)
                {
                    string[] cells = rows[r] ?? new string[0];
                    for (int c = 0; c < cells.Length; c++)
                    {
                        string v = (cells[c] ?? "").Replace("\r\n", "\n").Replace('\r', '\n');
                        if (v == "") continue;
                        sheet.Text(r + 1, c + 1, v, r == head ? XStyle.Head : v.IndexOf('\n') >= 0 ? XStyle.Wrap : XStyle.Plain);
                        // Lines above the column titles (an introduction) do not widen the columns.
                        if (r < head) continue;
                        int w = v.Split('\n').Max(x => x.Length), had;
                        widths.TryGetValue(c, out had);
                        widths[c] = Math.Max(had, w);
                    }
                }
                if (head >= 0) { sheet.FreezeRows = head + 1; sheet.AutoFilter = true; }
                foreach (var kv in widths) sheet.Width(kv.Key + 1, Math.Min(60, Math.Max(8, kv.Value + 2)));
            }
            File.WriteAllBytes(path, book.Save());
        }

        // ------------------------------------------------------------------
        // Why

        private static bool Locked(Exception ex)
        {
            int code = ex.HResult & 0xFFFF;
            return ex is IOException && (code == 32 || code == 33);
        }

        /// <summary>Why a file could not be written, for "could not be saved: {0}" messages.</summary>
        public static string Reason(Exception ex)
        {
            if (ex is ReadProblem) return ex.Message;
            if (ex is UnauthorizedAccessException) return L.T("invDenied");
            if (Locked(ex)) return L.T("invLocked");
            return ex.Message;
        }

        /// <summary>Why a file could not be read, as a whole sentence.</summary>
        public static string ReadReason(Exception ex)
        {
            if (ex is ReadProblem) return ex.Message;
            if (ex is OutOfMemoryException) return L.T("invTooLarge");
            if (Locked(ex)) return L.T("invBusy");
            if (ex is UnauthorizedAccessException) return L.F("invReadError", L.T("invDenied"));
            return L.F("invReadError", ex.Message);
        }
    }
}
