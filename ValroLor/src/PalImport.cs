using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace ValroLor {
    /// <summary>Reads a packing-list spreadsheet into PalList. Never writes anything.</summary>
    public static class PalImport {
        // Pounds to kilograms.
        internal const double LB   = 0.45359237;
        private const double MaxQty = 1e9;        // a larger quantity is a typo
        private const int MaxHeadCols = 256, MaxHeadText = 100;
        private const int MaxCase = 9999;         // a case above this is a typo
        private const int MaxPairs = 50000;       // most case-to-line pairs one book may expand to

        private const string NumP = @"(?<![\d.,])(?<n>(?:\d{1,3}(?:[,.\u00A0 ']\d{3})+|\d+)(?:[.,]\d+)?)";
        private const string TotalWord = @"(?:grand\s+total|total|ttl|sum|合计|总计)";
        private const string GrossW = @"(?:(?<![A-Za-z])gross(?:\s*(?:weight|wt\.?))?|(?<![A-Za-z])g\.?\s*w\.?|毛重|poids\s+brut)";
        private const string NetW = @"(?:(?<![A-Za-z])net(?:\s*(?:weight|wt\.?))?|(?<![A-Za-z])n\.?\s*w\.?|净重|poids\s+net)";
        private const string RefP = @"(?:(?:C\s*/\s*No|No|N[°º]|CTN|PLT|Pallet|Palette|Case|Carton)\s*\.?\s*|#\s*)?";

        private static readonly CultureInfo IC = CultureInfo.InvariantCulture;

        private static readonly Regex UnitBr = new Regex(@"[\(\[（]\s*(?<u>kgs?|lbs?|grams?|g|mm|cm|m3|m³|cbm|m|inch(?:es)?|in|""|公斤|千克|厘米|毫米|立方米?|米)\s*\.?\s*[\)\]）]",
                RegexOptions.IgnoreCase | RegexOptions.Compiled);
        // A unit written as a bare word in the title, "N.W. KGS" or "Package Size/CM".
        private static readonly Regex UnitWd = new Regex(@"(?<![A-Za-z])(?:in\s+)?(?<u>kgs|kg|lbs|lb|mm|cm)\.?(?![A-Za-z])",
                RegexOptions.IgnoreCase | RegexOptions.Compiled);
        // A quantity label that is a rate: PCS/CTN, Inner Qty, pieces per carton; a 装箱数
        // column is read as a rate too.
        private static readonly Regex PerRx = new Regex(@"/|(?<![a-z])(?:per|each|par|je|pro)(?![a-z])|每|装箱|inner",
                RegexOptions.IgnoreCase | RegexOptions.Compiled);
        // A pound word in a title; KgWord rules out a title that names kilograms as well.
        private static readonly Regex LbsRx = new Regex(@"(?<![A-Za-z])(?:lbs|pounds)(?![A-Za-z])",
                RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex KgWord = new Regex(@"(?<![A-Za-z])(?:kgs?|kilos?|kilograms?)(?![A-Za-z])|公斤|千克",
                RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly string[] CaseWords = { "caseno", "cno", "ctnno", "cartonno", "boxno", "pkgno",
                "packageno", "marksnos", "marksandnumbers", "shippingmarks", "n°colis", "nocolis", "nºcolis", "n°caisse",
                "n°carton", "n°bulto", "nobulto", "nºbulto", "n°caja", "kollonr", "kollonummer", "kistennr", "kartonnr",
                "箱号", "件号", "唛头" };
        private static readonly string[] ToWords = { "to", "至", "bis", "à", "au", "hasta" };
        private static readonly string[] BareCtn = { "ctn", "carton", "colis", "package", "packages", "pkg",
                "bulto", "bultos", "kolli", "kollo", "caja", "cajas", "箱" };

        /// <summary>A number written with a decimal comma, optionally with dot thousands
        /// groups: "320,697" or "1.234,5".</summary>
        private static readonly Regex CommaRx = new Regex(@"^[+-]?(?:\d{1,3}(?:\.\d{3})+(?:,\d+)?|\d+(?:,\d+)?)$",
                RegexOptions.Compiled);

        private static readonly Regex LcRx = new Regex(@"(?<![A-Za-z])L\s*/\s*C\s*(?:no|n°|nº|nr|number)?\.?\s*[:：]?\s*(?<v>[A-Z0-9][A-Z0-9/.\-]{5,30})",
                RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex InvRx = new Regex(@"(?<![A-Za-z])(?:invoice|inv)\.?\s*(?:no|n°|nº|nr|number)\.?\s*[:：]?\s*(?<v>[A-Z0-9][A-Z0-9/.\-]{3,30})",
                RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private const RegexOptions RO = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

        // A declared package count, "TOTAL: 12 CASES" or "共 5 件", run over the whole table text.
        private static readonly Regex CountRx = new Regex(
            @"(?:(?:grand\s+total|total|ttl|sum|合计|总计)|共)\s*[:：]?\s*(?<n>\d{1,6})(?!\d)\s*(?:wooden\s+|plywood\s+)?(?<k>cases?|packages?|pallets?|cartons?|pkgs?|crates?|colis|件|箱)", RO);
        private static readonly Regex KindsRx = new Regex(
            @"(?<!\d)(?<n>\d{1,6})(?!\d)\s*(?:wooden\s+|plywood\s+)?(?<k>pallets?|plts?|skids?|cases?|crates?|cartons?|ctns?|box(?:es)?)(?![A-Za-z])", RO);

        /// <summary>A net weight label followed by its number, "N.W: 7360"; the number may carry
        /// thousands separators.</summary>
        private static readonly Regex NetRx = new Regex(
            @"(?:net\s*weight|net\s*wt\.?|(?<![A-Za-z])n\.\s*w\.?|(?<![A-Za-z])nw(?![A-Za-z])|poids\s+net|净重|(?<![A-Za-z])net(?![A-Za-z]))\s*[:：]?\s*(?<![\d.,])(?<n>(?:\d{1,3}(?:[,.\u00A0 ']\d{3})+|\d+)(?:[.,]\d+)?)", RO);
        private static readonly Regex GrossRx = new Regex(
            @"(?:gross\s*weight|gross\s*wt\.?|(?<![A-Za-z])g\.\s*w\.?|(?<![A-Za-z])gw(?![A-Za-z])|poids\s+brut|毛重|(?<![A-Za-z])gross(?![A-Za-z]))\s*[:：]?\s*(?<![\d.,])(?<n>(?:\d{1,3}(?:[,.\u00A0 ']\d{3})+|\d+)(?:[.,]\d+)?)", RO);
        private static readonly Regex CbmRx = new Regex(
            @"(?:volume|meas(?:urement)?\.?|体积)\s*[:：]?\s*(?<![\d.,])(?<n>(?:\d{1,3}(?:[,.\u00A0 ']\d{3})+|\d+)(?:[.,]\d+)?)\s*(?:cbm|m3|m³|立方)|(?<![A-Za-z])(?<![\d.,]\s*)cbm(?![A-Za-z])\s*[:：]?\s*(?<![\d.,])(?<n>(?:\d{1,3}(?:[,.\u00A0 ']\d{3})+|\d+)(?:[.,]\d+)?)(?![\d.,]|\s*[*xX×])", RO);

        /// <summary>A label pair with both of its numbers: "N.W/G.W: 9.562/11.387 kgs".
        /// "G.W/N.W" is the reading with the parts swapped.</summary>
        private static readonly Regex PairRx = new Regex(
            @"(?:(?<gn>(?:(?<![A-Za-z])gross(?:\s*(?:weight|wt\.?))?|(?<![A-Za-z])g\.?\s*w\.?|毛重|poids\s+brut)\s*/\s*(?:(?<![A-Za-z])net(?:\s*(?:weight|wt\.?))?|(?<![A-Za-z])n\.?\s*w\.?|净重|poids\s+net))" +
            @"|(?<ng>(?:(?<![A-Za-z])net(?:\s*(?:weight|wt\.?))?|(?<![A-Za-z])n\.?\s*w\.?|净重|poids\s+net)\s*/\s*(?:(?<![A-Za-z])gross(?:\s*(?:weight|wt\.?))?|(?<![A-Za-z])g\.?\s*w\.?|毛重|poids\s+brut)))" +
            @"\s*(?:[(（]\s*kgs?\s*[)）])?\s*[:：]?\s*" +
            @"(?<![\d.,])(?<n>(?:\d{1,3}(?:[,.\u00A0 ']\d{3})+|\d+)(?:[.,]\d+)?)".Replace("<n>", "<a>") + @"\s*(?:kgs?\.?)?\s*/\s*" +
            @"(?<![\d.,])(?<n>(?:\d{1,3}(?:[,.\u00A0 ']\d{3})+|\d+)(?:[.,]\d+)?)".Replace("<n>", "<b>") +
            @"(?:\s*kgs?(?![A-Za-z]))?", RO);
        /// <summary>A weight written right after a total phrase, with or without a weight label
        /// of its own: "Total: 22.000kgs".</summary>
        private static readonly Regex OwnTotalRx = new Regex(
            @"\G\s*[:：]?\s*(?:(?:(?:gross|net)\s+)?(?:weight|wt\.?|(?<![A-Za-z])[gn]\.?\s*w\.?)(?![A-Za-z])\s*[:：]?\s*)?(?<![\d.,])(?<n>(?:\d{1,3}(?:[,.\u00A0 ']\d{3})+|\d+)(?:[.,]\d+)?)\s*kgs?(?![A-Za-z])", RO);

        /// <summary>A carton or case or pallet number on its own, or "NO.1-9".</summary>
        private static readonly Regex SegRx = new Regex(
            @"(?<![A-Za-z])(?:Case\s*No\.?|C/No\.?|No\.?|N[°º]|#|箱号\s*[:：]?)\s*(?<a>\d{1,4})(?!\d)" +
            @"(?:\s*[-~–]\s*(?:No\.?\s*)?(?<b>\d{1,4})(?!\d))?", RO);

        /// <summary>A total phrase at a line's start or after a separator; group g marks one
        /// standing after a space and followed by a colon or a package count.</summary>
        private static readonly Regex PhraseRx = new Regex(
            @"(?<=^|[\n,;。]|(?<!(?:^|[\s.])[A-Za-z])\.)\s*(?:grand\s+total|total|ttl|sum|合计|总计)(?![A-Za-z])" +
            @"|(?<g>(?<=\s)(?:grand\s+total|total|ttl|合计|总计)(?=\s*[:：]|\s*\d{1,6}\s*(?:wooden\s+|plywood\s+)?(?:cases?|packages?|pallets?|cartons?|ctns?|pkgs?|crates?|colis|件|箱)(?![A-Za-z])))", RO | RegexOptions.Multiline);

        private static readonly Regex CountAfterRx = new Regex(
            @"\G\s*[:：]?\s*(?<n>\d{1,6})(?!\d)\s*(?:wooden\s+|plywood\s+)?(?<k>cases?|packages?|pallets?|cartons?|ctns?|pkgs?|crates?|colis|件|箱)(?![A-Za-z])", RO);
        /// <summary>A weight label standing at the text's end with no number after it.</summary>
        private static readonly Regex LabelEndRx = new Regex(
            @"(?:(?<![A-Za-z])[gn]\.?\s*w\.?|(?<![A-Za-z])(?:gross|net|weight|wt\.?))\s*$", RO);
        private static readonly Regex TotalEndRx = new Regex(
            @"(?<![A-Za-z])(?:grand\s+total|total|ttl)\s*[:：]?\s*$", RO);
        private static readonly Regex KindRx = new Regex(
            @"(?<![A-Za-z])(?:" +
            @"(?<p>wooden\s+pallets?|pallets?|plts?|skids?|palettes?|palés?|paletten|木托盘|托盘|木托)|" +
            @"(?<c>wooden\s+cases?|cases?|crates?|wooden\s+box(?:es)?|caisses?|kisten?|木箱)|" +
            @"(?<t>cartons?|ctns?|box(?:es)?|kartons?|纸箱))(?![A-Za-z])", RO);
        /// <summary>A weight inside a row paragraph — Lbs and 公斤 included, and the unit word is kept
        /// so an Lbs reading can be converted (Lbs).</summary>
        private static readonly Regex KgRx = new Regex(
            @"(?<![\d.,])(?<n>(?:\d{1,3}(?:[,.\u00A0 ']\d{3})+|\d+)(?:[.,]\d+)?)\s*(?<u>kgs?|lbs?|公斤|千克)(?![A-Za-z])", RO);
        /// <summary>What may stand right after an amount: a pound word, or a kilogram word.</summary>
        private static readonly Regex LbsAfter = new Regex(@"\G\s*lbs?(?![A-Za-z])", RO);
        private static readonly Regex KgAfter = new Regex(@"\G\s*(?:kgs?|公斤|千克)(?![A-Za-z])", RO);
        private static readonly Regex GrossLabel = new Regex(@"(?<![A-Za-z])g\.\s*w|(?<![A-Za-z])gw(?![A-Za-z])|gross|毛重|poids\s+brut", RO);
        private static readonly Regex NetLabel   = new Regex(@"(?<![A-Za-z])n\.\s*w|(?<![A-Za-z])nw(?![A-Za-z])|(?<![A-Za-z])net(?![A-Za-z])|净重|poids\s+net", RO);
        /// <summary>A package's outside measurement: three numbers, and the unit written after
        /// the third when there is one.</summary>
        private static readonly Regex SizeRx = new Regex(
            @"(?<![\d.,])(?<x>\d+(?:[.,]\d+)?)\s*[*xX×]\s*(?<y>\d+(?:[.,]\d+)?)\s*[*xX×]\s*(?<z>\d+(?:[.,]\d+)?)" +
            @"\s*(?<u>mm|cm|m|inch(?:es)?|in|""|厘米|毫米|米)?(?![A-Za-z0-9])", RO);

        /// <summary>One item of a case column: a number or a range, with an optional
        /// quantity after a colon.</summary>
        private static readonly Regex ItemRx = new Regex(
            @"\G\s*" + RefP + @"(?<a>\d{1,5})(?:\s*(?:-|~|–|—|(?<![A-Za-z])to(?![A-Za-z]))\s*" + RefP + @"(?<b>\d{1,5}))?" +
            @"(?:\s*[:：]\s*(?<q>\d+(?:\.\d+)?)\s*(?:pcs|pc|pieces|piece|sets|set|kits|kit|ctns|ctn)?\.?)?\s*", RO);
        private static readonly Regex SepRx = new Regex(@"\G\s*(?:;|,|&|/|(?<![A-Za-z])and(?![A-Za-z]))\s*", RO);
        /// <summary>"POS X OF Y" written as "X/Y".</summary>
        private static readonly Regex OfRx = new Regex(
            @"^\s*" + RefP + @"(?<a>\d{1,4})\s*/\s*" + RefP + @"(?<b>\d{1,4})\s*$", RO);

        // ------------------------------------------------------------------
        // Reading

        /// <summary>Reads one file. Never writes anything.</summary>
        public static PalList Read(string path) {
            return Read(path, null);
        }

        /// <summary>Reads one file with an optional header chosen by hand. Without one, the
        /// remembered headers for the file's folder are consulted.</summary>
        public static PalList Read(string path, PalMap map) {
            var o = new PalList { Path = path };
            string why = PalFlow.Unreadable(Path.GetFileName(path));
            if (why != "") { o.Problem = why; return o; }
            // The file is read shared, up to 64 MiB, only to hash it; a read failure is reported
            // and stops here.
            try { o.Sha256 = PalFiles.Sha256(InvoiceImport.ReadShared(path, 64L << 20)); }
            catch (Exception ex) { o.Problem = Xlsx.ListReason(ex); return o; }
            string word;
            PalPdfList.Grid grid;
            var sheets = Sheets(path, out word, out grid);
            if (word != "") { o.Problem = word; return o; }
            try {
                // Remembered headers are used only when no header was chosen by hand.
                Parse(o, sheets, map, map == null
                        ? PalMemory.Load(PalMemory.PathFor(path)) : null);
                // The table just read is checked against the same layout read again from the
                // page's table rules, so a silent column slip cannot pass.
                if (grid != null) PalPdfList.Check(o, grid, Path.GetFileName(path), map != null);
            } catch (Exception ex) { o.Problem = Xlsx.ListReason(ex); }
            return o;
        }

        /// <summary>Parses the cells themselves: the caller has decided the header by hand and
        /// wants to see what follows.</summary>
        public static PalList Preview(string path, List<Xlsx.SheetRows> sheets, PalMap map) {
            var o = new PalList { Path = path };
            try { Parse(o, sheets, map, null); }
            catch (Exception ex) { o.Problem = Xlsx.ListReason(ex); }
            return o;
        }

        public static List<Xlsx.SheetRows> Sheets(string path, out string error) {
            PalPdfList.Grid grid;
            return Sheets(path, out error, out grid);
        }

        /// <summary>The polymorphic extract: a zip is a workbook or a Word document; anything
        /// else is given to the other readers by signature, whatever its extension says. The
        /// grid is what a .pdf page's table rules say.</summary>
        private static List<Xlsx.SheetRows> Sheets(string path, out string error,
                out PalPdfList.Grid grid) {
            error = "";
            grid = null;
            try {
                var head = new byte[1024];
                int got;
                using (var s = InvoiceImport.OpenShared(path)) got = s.Read(head, 0, head.Length);
                // Only the first 1024 bytes are read to sniff the format.
                if (InvoiceImport.IsZip(head, got)) {
                    // A file named as a Word document is tried as one first; any other zip is
                    // tried as a workbook, and as a Word document only when that found nothing.
                    bool needWord = WordDocx.IsWordName(path);
                    var word = needWord ? WordDocx.TryRead(path) : null;
                    List<Xlsx.SheetRows> sheets;
                    if (word == null) {
                        sheets = Xlsx.ReadSheets(path, out error);
                        // A workbook error, or any sheets found, ends the search; an empty
                        // workbook falls back to Word.
                        if (error != "" || sheets.Count > 0) return sheets;
                        if (!needWord) word = WordDocx.TryRead(path);
                        if (word == null) {
                            if (needWord) error = L.T("invDamaged");
                            return sheets;
                        }
                    }
                    var sheet = WordSheet(word);
                    // A damaged or cut document yields no sheet at all, so a partial table cannot
                    // be checked against its totals.
                    if (word.Damaged) {
                        // Parts were read but one would not decompress: reported as damaged, never
                        // as a listing of the parts that were readable.
                        error = L.T("invDamaged");
                        return new List<Xlsx.SheetRows>();
                    }
                    if (word.Truncated) {
                        error = L.F("palWordCut", Path.GetFileName(path), sheet.Rows.Count);
                        return new List<Xlsx.SheetRows>();
                    }
                    return new List<Xlsx.SheetRows> { sheet };
                }
                if (PalPdfList.IsPdf(head, got)) return PalPdfList.Sheets(path, out error, out grid);
                char sep;
                var tables = InvoiceImport.OtherTables(path, out sep);
                return SheetsOf(tables, sep);
            } catch (Exception ex) {
                error = Xlsx.ListReason(ex);
                return new List<Xlsx.SheetRows>();
            }
        }

        internal static List<Xlsx.SheetRows> SheetsOf(List<InvoiceImport.Table> tables, char sep) {
            var sheets = new List<Xlsx.SheetRows>();
            foreach (var t in tables) {
                // A semicolon-separated text table is taken to write a comma as its decimal mark.
                var s = new Xlsx.SheetRows { Name = t.Name ?? "", DecimalComma = sep == ';', Cut = t.More };
                for (int r = 0; r < t.Rows.Count; r++) {
                    var cells = t.Rows[r].Select(x => x ?? "").ToList();
                    s.Rows.Add(cells);
                    var flag = r < t.Numeric.Count ? t.Numeric[r] : null;
                    // A numeric-flag row whose length differs from its cells is replaced by all
                    // text.
                    s.Numeric.Add(flag != null && flag.Count == cells.Count ? flag
                            : cells.Select(x => false).ToList());
                }
                sheets.Add(s);
            }
            return sheets;
        }

        /// <summary>A Word document as one sheet: its tables and paragraphs in order. Every cell
        /// is text, so Num and Guess read what a workbook of the same layout reads.</summary>
        internal static Xlsx.SheetRows WordSheet(WordDocx.Document word) {
            var sheet = new Xlsx.SheetRows { Name = "" };
            var wrote = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var t in WordDocx.Tables(word)) {
                bool firstRow = t.FromTable;
                foreach (var cells in t.Rows) {
                    if (firstRow && cells.Any(c => !string.IsNullOrEmpty(c))) {
                        firstRow = false;
                        // A table's first row seen before is a header the document repeated on
                        // another page and is dropped; one that carries a number is data and stays.
                        string row = string.Join("\t", cells.Select(x => (x ?? "").Trim())
                                .ToArray()).TrimEnd('\t');
                        // A header row repeated on a later page is dropped, unless it holds a
                        // number, in which case it is data.
                        if (!wrote.Add(row) && !cells.Any(x => PalNum.Read(x).Ok)) continue;
                    }
                    sheet.Rows.Add(cells.Select(x => x ?? "").ToList());
                    sheet.Numeric.Add(cells.Select(x => false).ToList());
                }
            }
            return sheet;
        }

        // ------------------------------------------------------------------
        // Sheets

        private static bool Starts(string n, params string[] w) {
            foreach (var x in w) if (n.StartsWith(x, StringComparison.Ordinal)) return true;
            return false;
        }
        internal static bool IsWeight(string r) { return r.StartsWith("net") || r.StartsWith("gross"); }
        private static bool IsSize(string r) { return r == "dims" || r == "len" || r == "wid" || r == "hgt"; }

        private static double MmOf(string u) {
            u = (u ?? "").ToLowerInvariant(); // =IGNORE user-language case only
            switch (u) {
                case "mm": case "毫米": return 1;
                case "cm": case "厘米": return 10;
                case "m":  case "米":   return 1000;
                default:
                    // Inches are written "in", "inch(es)" or '"'; an unknown unit gives 0, meaning
                    // no unit.
                    return u.StartsWith("in", StringComparison.Ordinal) || u == "\"" ? 25.4 : 0;
            }
        }

        /// <summary>The conversion a header unit stands for, and whether a unit is in it at all:
        /// a weight is kg by default, and only a unit named in the header changes what is added
        /// up. A length that names no unit gets 0, so its magnitude decides later.</summary>
        private static double FactorOf(string role, string u, out bool said) {
            u = (u ?? "").ToLowerInvariant(); // =IGNORE user-language case only
            said = false;
            if (IsWeight(role)) {
                double f = u.StartsWith("lb") ? LB
                         : (u == "g" || u.StartsWith("gram")) ? 0.001
                         : (u.StartsWith("kg") || u == "公斤" || u == "千克") ? 1 : 0;
                said = f > 0;
                // A weight with no unit is kg (factor 1) and said stays false; only a length
                // returns 0 for no unit.
                return f > 0 ? f : 1;
            }
            if (IsSize(role)) {
                double f = MmOf(u);
                said = f > 0;
                return f;
            }
            return 1;
        }

        private class H {
            public bool Said, Memo;
            public string Role = "", U = "";
            public double F = 1;
        }
        private static H HeadOf(string cell, Dictionary<string, PalMemo> memo) {
            var h = new H();
            string t = (cell ?? "").Trim();
            if (t == "" || t.Length > MaxHeadText) return h;
            PalMemo m;
            // A remembered column wins over every reading of the words.
            if (memo != null && memo.TryGetValue(PalMemory.Key(t), out m)) {
                h.Role = m.Role; h.Memo = true;
                h.Said = m.Factor > 0;
                // A remembered column with no factor: 0 for a size column, so its magnitude
                // decides the unit; 1 otherwise.
                h.F = m.Factor > 0 ? m.Factor : (IsSize(m.Role) ? 0 : 1);
                return h;
            }
            string low = t.ToLowerInvariant(); // =IGNORE user-language case only
            var ub = UnitBr.Match(low);
            if (!ub.Success) ub = UnitWd.Match(low);
            // The unit is cut out of the text before the role is read, so "(KGS)" does not stand
            // in the label.
            if (ub.Success) { h.U = ub.Groups["u"].Value; low = low.Remove(ub.Index, ub.Length); }
            string n = Regex.Replace(low, @"[\s\.\:\(\)\[\]_\-/'（）：]", "");
            h.Role = RoleOf(n, t, low, h.U);
            bool said;
            h.F = FactorOf(h.Role, h.U, out said);
            h.Said = said;
            return h;
        }

        private static string RoleOf(string n, string raw, string low, string u) {
            if (n == "") return "";
            if (n == "case" || n == "marks") return "case";
            // A case label followed by a "to" word is the range's upper end.
            foreach (string w in CaseWords) {
                if (!n.StartsWith(w, StringComparison.Ordinal)) continue;
                string rest = n.Substring(w.Length);
                // "Case No To" is the upper end of a range; any other suffix still counts as the
                // case column.
                return Array.IndexOf(ToWords, rest) >= 0 ? "caseto" : "case";
            }
            if (Starts(n, "palletno", "pltno", "n°palette", "nopalette", "nºpalette", "n°palé", "palettennr", "palettenr", "托盘号")) return "plt";
            if (Array.IndexOf(ToWords, n) >= 0) return "caseto";

            // Exact label first — "PART NAME(EN)" starts with "partno", "品名规格" with "品名".
            if (n.StartsWith("partname") || n.StartsWith("零件名称")) return "name";
            if (n == "item" || n.StartsWith("itemno")) return "item";

            // The invoice's own vocabulary (IsRefHeader) names a part column here too.
            if (InvoiceImport.IsRefHeader(raw) || Starts(n, "partno", "partnumber", "oemno", "référence", "reference", "referencia", "teilenummer", "artikelnr", "artikelnummer", "零件号", "货号", "型号")) return "part";
            if (n == "name" || Starts(n, "description", "désignation", "designation", "goods", "commodity", "descripción", "descripcion", "bezeichnung", "beschreibung", "品名", "名称", "货物描述", "货名")) return "name";

            // Sizes. A size label whose unit is a volume is a volume column.
            bool cbm=u == "m3" || u == "m³" || u == "cbm" || u.StartsWith("立方");
            if (n == "l" || n == "length" || n == "long" || n == "longueur" || n == "largo" || n == "länge" || n == "长" || n == "长度") return "len";
            if (n == "w" || n == "width" || n == "larg" || n == "largeur" || n == "ancho" || n == "breite" || n == "宽" || n == "宽度") return "wid";
            if (n == "h" || n == "height" || n == "haut" || n == "hauteur" || n == "alto" || n == "höhe" || n == "高" || n == "高度") return "hgt";
            bool box = Starts(n, "meas", "size", "dimension", "lxwxh", "l*w*h", "l×w×h", "lwh", "cartonsize", "ctnsize", "boxsize", "packagesize", "packingsize", "casesize", "cartondimension", "ctnmeas", "尺寸", "规格", "外箱尺寸", "abmessung", "maße", "medidas", "mesures", "taille");
            bool vol=Starts(n, "cbm", "m3", "m³", "volume", "volumen", "体积", "立方", "totalcbm", "totalvolume", "totalmeas");
            if (vol || (cbm && box)) return "cbm";
            if (box) return "dims";

            // Weight: net, gross, or a total that names one of them; a plain weight word is gross.
            string kind = null;
            if (Starts(n, "net", "nw","poidsnet", "pesoneto", "nettogewicht", "netto") || n.Contains("净重") || n.Contains("netweight") || n.Contains("nettogewicht")) kind = "net";
            else if (Starts(n, "gross", "gw","poidsbrut", "pesobruto", "bruttogewicht", "brutto") || n.Contains("毛重") || n.Contains("grossweight") || n.Contains("bruttogewicht")) kind = "gross";
            else if (Starts(n, "total", "ttl", "gesamt")) {
                if (n.Contains("net") || n.Contains("nw")) kind = "net";
                else if (n.Contains("gross") || n.Contains("gw") || n.Contains("weight") || n.Contains("gewicht")) kind = "gross";
            }
            // A bare weight word (重量, weight, Gewicht) is read as gross.
            else if (Starts(n, "weight", "poids", "peso", "gewicht", "重量", "wt") || n.Contains("weight")) kind = "gross";
            if (kind != null) {
                bool tot = n.Contains("total") || n.Contains("ttl") || n.Contains("gesamt") || n.Contains("合计") || n.Contains("总") || n.Contains("summe");
                bool crt = !tot && (n.Contains("ctn") || n.Contains("carton") || n.Contains("box") || n.Contains("karton") || n.Contains("caja") || n.Contains("colis") || n.Contains("箱") || n.Contains("pkg") || n.Contains("package") || n.Contains("bulto") || n.Contains("kollo"));
                bool unt = !tot && !crt && (n.Contains("unit") || n.Contains("pc") || n.Contains("each") || n.Contains("per") || n.EndsWith("u") || n.Contains("stück") || n.Contains("stk") || n.Contains("单") || n.Contains("每") || n.Contains("pièce") || n.Contains("pieza"));
                // A total wins over per carton, and per carton wins over per piece: "grossctn",
                // "netunit", "nettotal".
                return kind + (tot ? "total" : crt ? "ctn" : unt ? "unit" : "");
            }

            // A box count, and piece counts.
            bool isCtn = n.Contains("ctn") || n.Contains("carton") || n.Contains("box") || n.Contains("karton") || n.Contains("caja") || n.Contains("colis") || n.Contains("箱") || n.Contains("pkg") || n.Contains("package") || n.Contains("bulto") || n.Contains("kolli");
            bool isQty = n == "pcs" || n == "pieces" || Starts(n, "qty", "quantity", "quantité", "qté", "qte", "cantidad", "cant", "menge", "数量", "pcs","stückzahl", "anzahl");
            if (Starts(n, "每箱", "装箱数", "innerqty")) return "qtyctn";
            // A quantity heading with a carton word is a count of cartons, unless it reads as a
            // rate ("PCS/CTN").
            if (isQty && isCtn) return PerRx.IsMatch(low) ? "qtyctn" : "ctns";
            if (n == "ctn" || n == "ctns" || n == "colis" || Starts(n, "cartons", "noofcarton", "noofctn", "noofpkg", "noofpackage", "numberofcarton", "numberofpackage", "totalctn", "totalcarton", "totalpkg", "totalpackage", "pkgs", "packages", "nbcolis", "nbrecolis", "nombredecolis", "nbcarton", "nbrecarton", "nombredecarton", "箱数", "件数", "bultos", "kolli", "anzahlkolli", "anzahlkarton", "cajas")) return "ctns";
            if (Starts(n, "totalqty", "ttlqty", "totalpcs", "totalquantity", "qtytotal", "totalpieces", "总数量", "合计数量", "cantidadtotal", "gesamtmenge", "quantitétotale")) return "qtytotal";
            if (isQty) return "qty";
            if (n == "unit" || n == "uom" || n == "unité" || n == "unidad" || n == "einheit" || n == "单位") return "unit";
            if (n == "no" || n == "n°" || n == "nº" || n == "#" || n == "sn" || n == "seq" || n == "pos" || n == "序号" || n == "nr" || n == "lfdnr") return "item";
            if (n == "note" || n == "notes" || Starts(n, "remark", "observation", "comment", "remarque", "bemerkung", "hinweis", "observación", "observacion", "备注", "注意事项")) return "remark";
            return "";
        }

        private static string TextAt(Xlsx.SheetRows s, int r, int c) {
            if (r < 0 || r >= s.Rows.Count || c >= s.Rows[r].Count || s.Numeric[r][c]) return null;
            string t = s.Rows[r][c];
            if (t == null || t.Length > MaxHeadText) return null;
            t = t.Trim();
            return t == "" ? null : t;
        }

        /// <summary>The heading a column sits under: its own words and the line above them.
        /// Some lists put the unit in the heading above, "Gross Weight" then "(KGS)".</summary>
        private static H Pair(string t, string b, Dictionary<string, PalMemo> memo) {
            if (t == null) return HeadOf(b, memo);
            if (b == null) return HeadOf(t, memo);
            var bh = HeadOf(b, memo);
            var jh = HeadOf(t + " " + b, memo);
            // The lower cell decides, unless it is only an item or unit word and the joined text
            // names a role.
            H h = bh.Role != "" ? (jh.Role != "" && (bh.Role == "item" || bh.Role == "unit") ? jh : bh)
                               : (jh.Role != "" ? jh : HeadOf(t, memo));
            // A unit only in the upper cell, as in "Gross Weight" over "(KGS)", still sets the
            // factor.
            if (!h.Said && !h.Memo && jh.U != "") {
                bool said;
                var f = FactorOf(h.Role, jh.U, out said);
                if (said) { h.F = f; h.Said = true; }
            }
            return h;
        }

        private class Hd {
            public int Row, Top, Memo;
            public bool Chosen;
            public bool Has(string r) { return Roles.ContainsKey(r); }
            public int Col(string r) { int c; return r != null && Roles.TryGetValue(r, out c) ? c : -1; }
            public bool Weight { get { return Roles.Keys.Any(IsWeight); } }
            public bool Cand {
                get {
                    return (Has("part") || Has("name")) && (Has("qty") || Has("qtyctn") || Has("qtytotal"))
                            && (Has("case") || Has("plt") || Weight || Has("dims") || Has("len") || Has("cbm") || Memo >= 2);
                }
            }
            public Dictionary<string, int> Roles = new Dictionary<string, int>();
            public Dictionary<int, double> F = new Dictionary<int, double>();
            public Dictionary<int, bool> Said = new Dictionary<int, bool>();
            public Dictionary<int, string> Title = new Dictionary<int, string>();
            public HashSet<int> MemoCols = new HashSet<int>();
        }

        private class Raw {
            public int R;
            public PalLine Line;
            public PalNum.Val Qty;
            public Dictionary<int, PalNum.Val> V = new Dictionary<int, PalNum.Val>();
            public string Plt = "", Ctn = "", Dims = "";
            public double Ctns = 1;
        }

        private class Seg {
            public int A, B, From, To;
            public PalNum.Val Kg;
            public bool KgTotal, Each;
            public PalNum.Val[] Size;
            public string Kind = "", Unit = "";
        }

        private class CaseItem {
            public int A, B;
            public decimal Q = -1;
        }

        private static Hd RowRoles(Xlsx.SheetRows s, int r, int bottom, Dictionary<string, PalMemo> memo) {
            var h = new Hd { Row = bottom >= 0 ? bottom : r, Top = r };
            int cols = Math.Min(MaxHeadCols, Math.Max(s.Rows[r].Count,
                    bottom >= 0 && bottom < s.Rows.Count ? s.Rows[bottom].Count : 0));
            string last = null;
            for (int c = 0; c < cols; c++) {
                H m;
                string title;
                if (bottom < 0) {
                    title = TextAt(s, r, c);
                    if (title == null) continue;
                    m = HeadOf(title, memo);
                } else {
                    string t = TextAt(s, r, c), b = TextAt(s, bottom, c);
                    // An upper heading spanning several columns carries over to blank upper cells
                    // on the right, while the row below goes on.
                    if (t != null && b != null) last = t;
                    else if (t == null && b != null) t = last;
                    else last = null;
                    if (t == null && b == null) continue;
                    m = Pair(t, b, memo);
                    title = t == null ? b : b == null ? t : t + " " + b;
                }
                if (m.Role == "") continue;
                if (m.Memo) h.Memo++;
                // When two columns claim the same role, the leftmost keeps it.
                if (!h.Roles.ContainsKey(m.Role)) {
                    h.Roles[m.Role] = c; h.F[c] = m.F; h.Said[c] = m.Said; h.Title[c] = title;
                    if (m.Memo) h.MemoCols.Add(c);
                }
            }
            return h;
        }

        private static bool NumberUnder(Xlsx.SheetRows s, int r, Hd hd) {
            if (r < 0 || r >= s.Rows.Count) return false;
            if (s.Numeric[r].Any(x => x)) return true;
            foreach (int c in hd.Roles.Values) if (Num(s, r, c).Ok) return true;
            return false;
        }

        // Roles read off a header are corrected where the layout shows what the right reading is.
        private static void Fix(Hd hd) {
            // "Total pieces" beside a plain quantity: the total is the piece count, the plain
            // column the pieces per carton.
            if (hd.Has("qtytotal")) {
                // The plain quantity becomes the per-carton rate only when no rate column exists
                // already.
                if (hd.Has("qty") && !hd.Has("qtyctn")) hd.Roles["qtyctn"] = hd.Roles["qty"];
                hd.Roles["qty"] = hd.Roles["qtytotal"];
                hd.Roles.Remove("qtytotal");
            }
            // A pallet column with no case column is the case column.
            if (!hd.Has("case") && hd.Has("plt")) { hd.Roles["case"] = hd.Roles["plt"]; hd.Roles.Remove("plt"); }
            // A heading that is only "Ctn" with no case column beside it holds the case numbers,
            // unless the header was chosen by hand or the column remembered.
            int cc = hd.Col("ctns");
            string ctt;
            if (!hd.Has("case") && cc >= 0 && !hd.Has("qtyctn") && !hd.Chosen
                    && !hd.MemoCols.Contains(cc) && hd.Title.TryGetValue(cc, out ctt)
                    && Array.IndexOf(BareCtn, PalMemory.Key(ctt)) >= 0) {
                hd.Roles["case"] = cc;
                hd.Roles.Remove("ctns");
            }
            // "Case To" without a case number to go up to is the word "to" itself.
            if (hd.Has("caseto") && !hd.Has("case")) hd.Roles.Remove("caseto");
        }

        // ------------------------------------------------------------------
        // Cells

        internal static string CellText(Xlsx.SheetRows s, int r, int c) { return Cell(s, r, c); }

        /// <summary>What the header row's words say each column means, and what factor it
        /// carries, for the roles a remembered header can hold.</summary>
        internal static Dictionary<int, KeyValuePair<string, double>> Guess(Xlsx.SheetRows s, int r) {
            var hd = RowRoles(s, r, -1, null);
            Fix(hd);
            var o = new Dictionary<int, KeyValuePair<string, double>>();
            foreach (var kv in hd.Roles) {
                if (Array.IndexOf(PalMemory.Roles, kv.Key) >= 0) {
                    double f;
                    hd.F.TryGetValue(kv.Value, out f);
                    o[kv.Value] = new KeyValuePair<string, double>(kv.Key, f);
                }
            }
            return o;
        }

        private static string Cell(Xlsx.SheetRows s, int r, int c) {
            if (c < 0 || r < 0 || r >= s.Rows.Count || c >= s.Rows[r].Count) return "";
            string raw = s.Rows[r][c] ?? "";
            double d;
            // A numeric cell prints as an integer when it is whole and below 1e15, else with 15
            // significant digits.
            if (s.Numeric[r][c] && double.TryParse(raw, NumberStyles.Float, IC, out d))
                return d == Math.Floor(d) && Math.Abs(d) < 1e15 ? ((long)d).ToString(IC) : d.ToString("G15", IC);
            // A cell's line breaks are folded to spaces.
            return raw.Replace('\r', ' ').Replace('\n', ' ').Trim();
        }

        private static PalNum.Val Num(Xlsx.SheetRows s, int r, int c) {
            if (c < 0 || r < 0 || r >= s.Rows.Count || c >= s.Rows[r].Count) return new PalNum.Val();
            string raw = s.Rows[r][c] ?? "";
            double d;
            if (s.Numeric[r][c] && double.TryParse(raw, NumberStyles.Float, IC, out d)) return PalNum.Number(d);
            // A sheet whose text was separated by semicolons writes its decimal mark as a comma.
            if (s.DecimalComma && raw.IndexOf(',') >= 0) {
                var cm = CommaNum(raw);
                if (cm != null) return cm;
            }
            return PalNum.Read(raw);
        }

        private static PalNum.Val CommaNum(string v) {
            string t = (v ?? "").Trim();
            if (!CommaRx.IsMatch(t)) return null;
            double d;
            if (!double.TryParse(t.Replace(".", "").Replace(',', '.'),
                    NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, IC, out d)) return null;
            var o = PalNum.Number(d);
            o.Text = t;
            if (t.IndexOf(',') >= 0) o.Evidence = ',';
            return o;
        }

        // ------------------------------------------------------------------
        // Arithmetic on the numbers the sheet stores.

        /// <summary>Boxes one row stands for. A column that states a count wins outright; otherwise
        /// the case numbers its case reference names, expanding a range, when none of them
        /// carries a quantity; otherwise one.</summary>
        private static double CtnsOf(Xlsx.SheetRows s, int r, int cc, string caseText) {
            var nv = Num(s, r, cc);
            // A stated count must be positive, unambiguous and below MaxQty.
            if (nv.Ok && !nv.Amb && nv.Dec > 0 && nv.Dec < MaxQty) return nv.Dec;
            var items = Cases(caseText);
            if (items != null && items.All(x => x.Q < 0)) {
                // Ranges are summed in long arithmetic; "1-3, 5" gives four boxes. Above MaxCase
                // the row counts as one box.
                long n = items.Sum(x => (long)x.B - x.A + 1);
                if (n > 0 && n <= MaxCase) return n;
            }
            return 1;
        }

        /// <summary>A cell's three numbers as mm, turning the unit if one stands beside them,
        /// else the column's unit, and guessing by magnitude only when neither says one.</summary>
        private static int[] SizeMm(string cell, double colF, PalNum.Val[] three, double[] f3) {
            double[] v = null;
            if (!string.IsNullOrEmpty(cell)) {
                var sm = SizeRx.Match(cell);
                if (sm.Success) {
                    var tri = new[] {
                        PalNum.Read(sm.Groups["x"].Value),
                        PalNum.Read(sm.Groups["y"].Value),
                        PalNum.Read(sm.Groups["z"].Value) };
                    if (tri.All(q => q.Ok && q.Dec > 0)) {
                        double f = MmOf(sm.Groups["u"].Value);
                        // A unit written in the cell wins, then the column's unit, then the
                        // magnitude guess.
                        if (f <= 0) f = colF;
                        v = tri.Select(q => q.Dec).ToArray();
                        if (f <= 0) { double m = v.Max(); f = m < 10 ? 1000 : m <= 300 ? 10 : 1; }
                        v = v.Select(q => q * f).ToArray();
                    }
                }
            } else if (three != null) {
                if (three.All(q => q != null && q.Ok && q.Dec > 0)) {
                    v = three.Select(q => q.Dec).ToArray();
                    double m = v.Max();
                    double g = m < 10 ? 1000 : m <= 300 ? 10 : 1;
                    for (int i = 0; i < 3; i++) v[i] *= (f3[i] > 0 ? f3[i] : g);
                }
            }
            // Sides at or above 1e6 mm are rejected, and the whole size is dropped.
            return v != null && v.All(q => q > 0 && q < 1e6)
                    ? v.Select(q => (int)Math.Round(q)).ToArray() : null;
        }

        private class Pkt {
            public Hd Hd;
            public int Case, Kg = -1, Dims = -1, Len = -1, Wid = -1, Hgt = -1;
            public string Kind = "";
        }

        private static Pkt PkgHead(Xlsx.SheetRows s, int r, Dictionary<string, PalMemo> memo) {
            var hd = RowRoles(s, r, -1, memo);
            if (!hd.Has("case") && !hd.Has("plt")) return null;
            if (!hd.Weight && !hd.Has("dims") && !hd.Has("len")) return null;
            if (hd.Has("part")) return null;
            var p = new Pkt { Hd = hd, Case = hd.Has("case") ? hd.Col("case") : hd.Col("plt"),
                              Kind = hd.Has("case") ? "" : "pallet" };
            foreach (var w in new[] { "grosstotal", "gross", "grossctn", "grossunit",
                                      "nettotal", "net", "netctn", "netunit" })
                if (hd.Has(w)) { p.Kg = hd.Col(w); break; }
            p.Dims = hd.Col("dims"); p.Len = hd.Col("len"); p.Wid = hd.Col("wid"); p.Hgt = hd.Col("hgt");
            return p;
        }

        private class Prow {
            public int A, B;
            public PalNum.Val Kg;
            public int[] Mm;
            public double KgF = 1;
            public string Kind = "";
        }
        /// <summary>One package row inside a package table: its case/plt range and its
        /// weight and size. A row that reads as neither feeds the free paragraph instead.</summary>
        private static bool PkgRow(Xlsx.SheetRows s, int r, Pkt p, List<Prow> rows) {
            var items = Cases(Cell(s, r, p.Case));
            if (items == null) return false;
            Func<int, double> f = c => { double v; return c >= 0 && p.Hd.F.TryGetValue(c, out v) ? v : 0; };
            var kgv = p.Kg >= 0 ? Num(s, r, p.Kg) : null;
            int[] mm = SizeMm(p.Dims >= 0 ? Cell(s, r, p.Dims) : null, f(p.Dims),
                    p.Len >= 0 && p.Wid >= 0 && p.Hgt >= 0
                        ? new[] { Num(s, r, p.Len), Num(s, r, p.Wid), Num(s, r, p.Hgt) } : null,
                    new[] { f(p.Len), f(p.Wid), f(p.Hgt) });
            string k = KindIn(RowText(s, r));
            if (k == "") k = p.Kind;
            foreach (var it in items) rows.Add(new Prow {
                A = it.A, B = it.B,
                Kg = kgv != null && kgv.Ok && kgv.Dec > 0 ? kgv : null,
                KgF = p.Kg >= 0 ? Math.Max(f(p.Kg), 1e-9) : 1,
                Mm = mm, Kind = k });
            return true;
        }

        /// <summary>A case column for one line, with no quantities left in it.</summary>
        private static string NoQty(string text) {
            var items = Cases(text);
            // "1-3: 100" is stored as "1-3": an inherited case text carries no quantity.
            return items == null || items.All(x => x.Q < 0) ? text : string.Join(", ", items.Select(x => x.B > x.A
                    ? x.A.ToString(IC) + "-" + x.B.ToString(IC) : x.A.ToString(IC)).ToArray());
        }

        /// <summary>A carton or pallet number a row left out inherits from the row above — the
        /// packing list leaves a number standing until it changes. Unless always is set, most of
        /// the rows must carry a number already; nothing the file wrote is overwritten.</summary>
        private static List<Raw> Inherit(List<Raw> raws, Func<Raw, string> get, Action<Raw, string> set, bool always) {
            var done = new List<Raw>();
            int have = raws.Count(x => get(x) != "");
            // Nothing is filled when every row is blank, every row has a number, or, unless always
            // is set, fewer than 70% have one.
            if (have == raws.Count || have == 0 || (!always && have < 0.70 * raws.Count)) return done;
            string last = "";
            foreach (var x in raws) {
                string v = get(x);
                if (v != "") last = v;
                else if (last != "") { set(x, last); done.Add(x); }
            }
            return done;
        }

        // ------------------------------------------------------------------
        // The parse proper: the header, then lines, packages, book, checks

        private static void Parse(PalList l, List<Xlsx.SheetRows> sheets,
                PalMap map, Dictionary<string, PalMemo> memo) {
            string name = Path.GetFileName(l.Path);

            // The fullest header over every sheet wins, not the first one found.
            PalImport.Hd hd = null;
            int iSheet = -1;
            if (map != null) {
                // A hand-chosen sheet or row that lies outside the file leaves hd null, and the
                // file is reported as holding no packing list.
                if (map.Sheet >= 0 && map.Sheet < sheets.Count && map.HeaderRow >= 0 && map.HeaderRow < sheets[map.Sheet].Rows.Count) {
                    iSheet = map.Sheet;
                    hd = new PalImport.Hd { Row = map.HeaderRow, Top = map.HeaderRow, Chosen = true };
                    foreach (var kv in map.Roles) {
                        // A role mapped twice keeps its first column; a negative column means
                        // unmapped.
                        if (kv.Value < 0 || hd.Roles.ContainsKey(kv.Key)) continue;
                        double f; bool stated = map.Factors.TryGetValue(kv.Value, out f) && f > 0;
                        hd.Roles[kv.Key] = kv.Value;
                        hd.Said[kv.Value] = stated;
                        // A size column with no factor gets 0, so its unit is later guessed from
                        // the magnitude; any other column gets 1.
                        hd.F[kv.Value] = stated ? f : (IsSize(kv.Key) ? 0 : 1);
                        hd.Title[kv.Value] = TextAt(sheets[iSheet], map.HeaderRow, kv.Value) ?? InvoiceImport.Col(kv.Value);
                    }
                    // A chosen header still needs a part or name column and a quantity column,
                    // like any found header.
                    if ((!hd.Has("part") && !hd.Has("name")) || (!hd.Has("qty") && !hd.Has("qtyctn") && !hd.Has("qtytotal"))) hd = null;
                }
            } else {
                for (int n = 0; n < sheets.Count; n++) {
                    var sh = sheets[n];
                    // Only the first 60 rows of a sheet are searched for a header.
                    int flim = Math.Min(sh.Rows.Count, 60); // a header this far down is not one
                    var cand = new PalImport.Hd[flim];
                    for (int r = 0; r < flim; r++) cand[r] = RowRoles(sh, r, -1, memo);
                    for (int r = 0; r < flim; r++) {
                        int cur = hd == null ? 0 : hd.Roles.Count;
                        // Across every sheet, a candidate replaces the current best only with
                        // strictly more roles, so on a tie the earlier sheet and row win.
                        if (cand[r].Cand && cand[r].Roles.Count > cur) {
                            hd = cand[r]; iSheet = n; cur = hd.Roles.Count;
                        }
                        // Two rows are tried as one header only when the row below adds roles or
                        // the upper row already qualifies, and the row below holds no numbers; a
                        // data row is never read as the lower half of a heading.
                        if (r + 1 < flim && (cand[r + 1].Roles.Count > 0 || cand[r].Cand) && !NumberUnder(sh, r + 1, cand[r])) {
                            var joint = RowRoles(sh, r, r + 1, memo);
                            // A joined header must beat each of its halves and the best so far,
                            // and the row below must still hold no number under the joint columns.
                            if (joint.Cand && joint.Roles.Count > Math.Max(cand[r].Roles.Count, cand[r + 1].Roles.Count)
                                    && joint.Roles.Count > cur && !NumberUnder(sh, r + 1, joint)) {
                                hd = joint; iSheet = n;
                            }
                        }
                    }
                }
            }
            // A cut sheet cannot be checked against its totals, so it is refused outright, not
            // read in part.
            if ((hd == null && sheets.Any(x => x.Cut)) || (hd != null && sheets[iSheet].Cut)) {
                l.Problem = L.F("palRowsCut", name, 20000); return;
            }
            if (hd == null) {
                l.Checks.Add(new PalCheck { Code = "H1", Level = "B" });
                l.Problem = L.F("palNoPl", name);
                return;
            }
            PalImport.Fix(hd);
            var s = sheets[iSheet];
            int hr = hd.Row;
            l.Sheet = s.Name;
            l.SheetIndex = iSheet;
            // HeaderRow is stored 1-based for display; hr stays 0-based.
            l.HeaderRow = hr + 1;
            l.Roles = hd.Roles;
            l.Units = hd.F;

            // ---- titles above the header ------------------------------
            for (int r = 0; r < hd.Top && r < s.Rows.Count && (l.LcNo == "" || l.InvoiceNo == ""); r++) {
                string t = RowText(s, r);
                if (l.LcNo == "") l.LcNo = Ident(LcRx.Match(t));
                if (l.InvoiceNo == "") l.InvoiceNo = Ident(InvRx.Match(t));
            }

            // ---- columns ----------------------------------------------
            Func<string, int> col = hd.Col;
            Func<int, double> factor = c => c >= 0 && hd.F.ContainsKey(c) ? hd.F[c] : 1;
            Func<int, bool> said = c => c >= 0 && hd.Said.ContainsKey(c) && hd.Said[c];
            // What a column is titled with, for the column a message names.
            Func<int, string> colName = c => hd.Title.TryGetValue(c, out string t) ? t : Cell(s, hr, c);

            bool hasPlt = hd.Has("plt");
            // Only a case list that also has a per-carton column (count, carton weight or size) is
            // a carton list.
            bool hasCtnCol = !hasPlt && hd.Has("case")
                    && (hd.Has("ctns") || hd.Has("netctn") || hd.Has("grossctn") || hd.Has("dims") || hd.Has("len"));
            l.CartonList = hasCtnCol;

            // ---- LBS above the header (LbsRx) --------------------------
            // A title above the header that speaks of pounds and not of kilograms makes every
            // weight column that names no unit of its own a pound column.
            bool lbs = false;
            string lbsTitle = "";
            for (int kr = 0; kr < hd.Top && kr < s.Rows.Count && !lbs; kr++)
                for (int lc = 0; lc < s.Rows[kr].Count && lc < MaxHeadCols && !lbs; lc++) {
                    string t = TextAt(s, kr, lc);
                    if (t == null || !LbsRx.IsMatch(t) || KgWord.IsMatch(t)) continue;
                    // The title kept for the message is cut to 60 characters.
                    lbs = true; lbsTitle = t.Length > 60 ? t.Substring(0, 59) + "…" : t;
                }
            bool lbsOnly = false;
            if (lbs) foreach (var kv in hd.Roles)
                if (IsWeight(kv.Key) && !said(kv.Value)) { hd.F[kv.Value] = LB; lbsOnly = true; }

            List<int> wcols = hd.Roles.Where(kv => IsWeight(kv.Key)).Select(kv => kv.Value).ToList();
            // Only these columns keep their cell values per row; other numbers are re-read from
            // the sheet when needed.
            List<int> odims = hd.Roles.Where(kv => IsWeight(kv.Key) || kv.Key == "ctns"
                    || kv.Key == "len" || kv.Key == "wid" || kv.Key == "hgt")
                    .Select(kv => kv.Value).Distinct().ToList();
            int qc = col("qty"), qtc = col("qtyctn"), cc = col("ctns"), cs = col("case"),
                cto = col("caseto"), plt = col("plt");

            var raws = new List<Raw>();
            var free = new List<string>();

            // The first totals row is kept apart; every later row is free text. A package table
            // found under the lines takes every row after its header.
            int totalsRow = -1;
            Pkt pkt = null;
            var pkgRows = new List<Prow>();
            for (int r = hr + 1; r < s.Rows.Count; r++) {
                // Once a package table has started, every later row belongs to it or to the free
                // text, and never to the lines.
                if (pkt != null) {
                    if (PkgRow(s, r, pkt, pkgRows)) l.Used.Add(r);
                    else { string t = RowText(s, r); if (t != "") free.Add(t); }
                    continue;
                }
                // Only the first totals row is treated as one; any later one falls through as free
                // text.
                if (totalsRow < 0 && IsTotals(s, r, qc, wcols)) {
                    totalsRow = r; l.TotalsRow = r; l.Used.Add(r);
                    free.Add(RowText(s, r));
                    continue;
                }

                string part = Cell(s, r, col("part"));
                string desc = Cell(s, r, col("name"));
                string ctn = Cell(s, r, cs);
                if (cto >= 0) {
                    string e2 = Cell(s, r, cto);
                    // A "from" and a "to" cell are joined into one range, "3" and "7" into "3-7";
                    // equal values are left alone.
                    if (ctn != "" && e2 != "" && e2 != ctn) ctn += "-" + e2;
                }

                PalNum.Val q = Num(s, r, qc);
                // With no usable quantity, pieces per carton times the cartons stands in: 1000 per
                // carton over 1-3 gives 3000.
                if (!q.Ok || !(q.Get('.') > 0)) { // Qty empty/zero: "PCS/CTN 1000" × CTN count
                    if (qtc >= 0) {
                        PalNum.Val pc = Num(s, r, qtc);
                        double cn = CtnsOf(s, r, cc, ctn);
                        if (pc.Ok && !pc.Amb && pc.Dec > 0 && pc.Dec * cn < MaxQty)
                            q = PalNum.Number(pc.Dec * cn);
                    }
                }
                // A line needs a part or a name, and a positive quantity under both decimal-mark
                // readings, each below MaxQty; rows after the totals row are never lines.
                if (totalsRow < 0 && (part != "" || desc != "")
                        && q.Ok && q.Get('.') > 0 && q.Get(',') > 0
                        && q.Get('.') < MaxQty && q.Get(',') < MaxQty) {
                    var rw = new Raw { R = r, Qty = q,
                        Line = new PalLine { Row = r + 1, Item = Cell(s, r, col("item")), Part = part, Name = desc,
                            Unit = Cell(s, r, col("unit")), CaseText = ctn, Remark = Cell(s, r, col("remark")) } };
                    rw.Ctn = ctn; rw.Plt = Cell(s, r, plt); rw.Dims = Cell(s, r, col("dims"));
                    foreach (int c in odims) rw.V[c] = Num(s, r, c);
                    raws.Add(rw);
                    l.Used.Add(r);
                } else {
                    // A row with no quantity may be a package table's header.
                    var h2 = PkgHead(s, r, memo);
                    if (h2 != null) { pkt = h2; continue; }
                    string t = RowText(s, r);
                    if (t != "") free.Add(t);
                }
            }
            string text = string.Join("\n", free.ToArray());
            // Any checks added before are cleared so that only H1 explains the empty result.
            if (raws.Count == 0) {
                l.Checks.Clear();
                l.Checks.Add(new PalCheck { Code = "H1", Level = "B" });
                l.Problem = L.F("palNoPl", name);
                return;
            }

            // Pallet numbers are always carried down to the blank rows below; case numbers only
            // when at least 70% of the rows already carry one. The rows that were filled in are
            // reported as L7.
            var blanks = hasPlt ? Inherit(raws, x => x.Plt, (x, v) => x.Plt = v, true)
                : (cs >= 0 ? Inherit(raws, x => x.Line.CaseText, (x, v) => x.Line.CaseText = NoQty(v), false) : new List<Raw>());
            if (hasPlt) Inherit(raws, x => x.Ctn, (x, v) => x.Ctn = v, false);
            foreach (var x in raws) {
                // A carton cell takes precedence over the case text when the cartons per row are
                // counted.
                x.Ctns = CtnsOf(s, x.R, cc, x.Ctn != "" ? x.Ctn : x.Line.CaseText);
                // In a pallet list the shares go by pallet, and the carton numbers stay on the
                // line for display.
                if (hasPlt) { x.Line.CaseText = x.Plt; x.Line.Cartons = x.Ctn; }
            }

            // ---- package segments in the free text, and the declared totals outside them ----
            var segs = Segments(text);
            var nets = new List<PalNum.Val>(); var grosses = new List<PalNum.Val>(); var cbms = new List<PalNum.Val>();
            // Totals are read only outside the segments, so a package's weight is never taken for
            // a declared total.
            if (ReadTotals(l, Outside(text, segs), nets, grosses, cbms, lbs)) lbsOnly = true;
            bool footNet = nets.Count > 0, footGross = grosses.Count > 0;

            // L10 counted once, whether the rows or the declared totals carried the assumption.
            if (lbsOnly) l.Checks.Add(new PalCheck { Code = "L10", Variant = "b", Level = "I", Args = new object[] { lbsTitle } });

            char sep = s.DecimalComma ? ',' : '.';
            Func<int, PalNum.Val> band = c => totalsRow >= 0 && c >= 0 ? Num(s, totalsRow, c) : new PalNum.Val();
            var rq = band(qc);
            // The quantity in the totals row is taken only when its decimal mark is not in doubt;
            // an ambiguous one is retried later against the sum of the lines.
            if (rq.Ok && !rq.Amb && rq.Dec >= 0 && rq.Dec < MaxQty) l.RowQty = (decimal)Math.Round(rq.Dec, 6);

            Func<List<PalNum.Val>, double> footOf = vs => vs.Count > 0 && vs.All(x => !x.Amb) ? vs.Max(x => x.Dec) : double.NaN;
            bool thAmb;
            PalNum.Val thEx;
            // The quantity column's decimal mark is settled against the totals row; when that is
            // ambiguous it is reported as L8.
            char thMark = PalNum.Resolve(raws.Select(x => x.Qty).ToList(), m => raws.Sum(x => x.Qty.Get(m)), (double)l.RowQty, out thAmb, out thEx, sep);
            if (thAmb) l.Checks.Add(L8(colName(qc), thEx, thMark));
            foreach (var x in raws) x.Line.Qty = (decimal)Math.Round(x.Qty.Get(thMark), 6);

            // ---- what each weight column holds -------------------------
            var wcol = new Dictionary<string, int>();
            var decided = new HashSet<int>();
            bool amb = false;
            Func<int, string, char, double> sumOf = (c, how, m) => raws.Sum(x => {
                PalNum.Val v;
                if (!x.V.TryGetValue(c, out v) || !v.Ok) return 0;
                double unit = v.Get(m);
                return how == "unit" ? unit * (double)x.Line.Qty
                     : how == "ctn" ? unit * x.Ctns : unit;
            });
            // Within 1% of b; a b of zero or less never counts as near.
            Func<double, double, bool> near = (a, b) => b > 0 && Math.Abs(a - b) <= 0.01 * b;
            foreach (var fam in new[] { "net", "gross" }) {
                int plain = col(fam), vu = col(fam + "unit"), vt = col(fam + "total"), vc = col(fam + "ctn");
                if (vu >= 0) wcol[fam + "unit"] = vu;
                if (vt >= 0) wcol[fam + "total"] = vt;
                if (vc >= 0) wcol[fam + "ctn"] = vc;
                if (plain < 0) continue;

                // A plain weight column beside a total column is per piece, or per carton in a
                // carton list when its cells times the cartons give the totals.
                if (vt >= 0 && vu < 0 && vc < 0) {
                    string how = "unit";
                    if (hasCtnCol) {
                        int hit = 0, byPiece = 0, byBox = 0;
                        foreach (var x in raws) {
                            PalNum.Val a, b;
                            if (!x.V.TryGetValue(plain, out a) || !x.V.TryGetValue(vt, out b) || !a.Ok || !b.Ok || b.Dec <= 0) continue;
                            hit++;
                            if (near(a.Dec * (double)x.Line.Qty, b.Dec)) byPiece++;
                            if (near(a.Dec * x.Ctns, b.Dec)) byBox++;
                        }
                        if (hit > 0 && byBox > byPiece && byBox >= 0.8 * hit) how = "ctn";
                    }
                    wcol[fam + how] = plain;
                    continue;
                }
                // A plain column beside a unit or carton column, but no total column, is the total
                // column.
                if (vt < 0 && (vu >= 0 || vc >= 0)) { wcol[fam + "total"] = plain; continue; }
                if (vu >= 0 || vt >= 0 || vc >= 0) continue;

                // A plain column alone is tried in turn as per piece, total and per carton against
                // the declared total, with both decimal marks.
                double foot = footOf(fam == "net" ? nets : grosses);
                double rowv = double.NaN;
                var rb = band(plain);
                if (rb.Ok && !rb.Amb && rb.Dec > 0) rowv = rb.Dec;

                // The column alone: the reading whose sum meets the declared total, else the
                // same in pounds, else the totals row; when none does, a total and L6.
                string[] how_ = hasCtnCol ? new[] { "unit", "total", "ctn" } : new[] { "unit", "total" };
                string usedHow = null;
                double f = factor(plain);
                foreach (string how in how_) {
                    if (usedHow != null || double.IsNaN(foot)) continue;
                    if (new[] { '.', ',' }.Any(m => near(sumOf(plain, how, m) * f, foot))) usedHow = how;
                }
                // Pounds are tried only when nothing said a unit and no pound title stood above
                // the header.
                if (usedHow == null && !double.IsNaN(foot) && !said(plain) && !lbs)
                    foreach (string how in how_) {
                        if (usedHow != null) continue;
                        if (new[] { '.', ',' }.Any(m => near(sumOf(plain, how, m) * LB, foot))) {
                            usedHow = how; hd.F[plain] = LB;
                            // L10 by name, like every other column the file did not name a unit for.
                            l.Checks.Add(new PalCheck { Code = "L10", Level = "I", Args = new object[] { colName(plain) } });
                        }
                    }
                foreach (string how in how_) {
                    if (usedHow != null || double.IsNaN(rowv)) continue;
                    if (new[] { '.', ',' }.Any(m => near(sumOf(plain, how, m), rowv))) usedHow = how;
                }
                // With nothing to test against, the column is read as a total and L6 is raised
                // once for all such columns.
                if (usedHow == null) { usedHow = "total"; amb = true; }
                wcol[fam + usedHow] = plain;
                decided.Add(plain);
            }
            if (amb) l.Checks.Add(new PalCheck { Code = "L6", Level = "W" });

            // A family whose columns named no unit, and whose sum misses the declared total in
            // kilograms but meets it in pounds, is read in pounds.
            foreach (var fam in new[] { "net", "gross" }) {
                var rest = wcol.Where(k => k.Key.StartsWith(fam)).ToList();
                if (rest.Count == 0) continue;
                if (lbs) continue;
                // A family is skipped when any of its columns named a unit or was already decided
                // above.
                if (rest.Any(k => said(k.Value) || decided.Contains(k.Value))) continue;
                double foot = footOf(fam == "net" ? nets : grosses);
                if (double.IsNaN(foot)) continue;
                int c; string how;
                if (wcol.TryGetValue(fam + "total", out c)) how = "total";
                else if (wcol.TryGetValue(fam + "ctn", out c)) how = "ctn";
                else { c = wcol[fam + "unit"]; how = "unit"; }
                char[] chars = new[] { '.', ',' };
                // When the sum already closes in kilograms, the family stays in kilograms.
                if (chars.Any(m => near(sumOf(c, how, m), foot))) continue;
                if (!chars.Any(m => near(sumOf(c, how, m) * LB, foot))) continue;
                foreach (var k in rest) hd.F[k.Value] = LB;
                l.Checks.Add(new PalCheck { Code = "L10", Level = "I", Args = new object[] { colName(c) } });
            }

            // Each total weight column's figure in the totals row.
            if (wcol.TryGetValue("nettotal", out int cnt)) { var rt = band(cnt); if (rt.Ok && !rt.Amb) l.RowNet   = rt.Dec * factor(cnt); }
            if (wcol.TryGetValue("grosstotal", out int cgt)) { var rt = band(cgt); if (rt.Ok && !rt.Amb) l.RowGross = rt.Dec * factor(cgt); }

            // ---- each line's own weights -------------------------------
            // Each column's decimal mark is settled against its declared total, else against
            // the totals row.
            Dictionary<string, char> marks = new Dictionary<string, char>();
            foreach (var kv in wcol) {
                string k = kv.Key;
                string how = k.EndsWith("unit") ? "unit" : k.EndsWith("ctn") ? "ctn" : "total";
                double f = factor(kv.Value);
                var vs = raws.Select(x => x.V.TryGetValue(kv.Value, out var v) ? v : new PalNum.Val()).ToList();
                double foot = footOf(k.StartsWith("net") ? nets : grosses);
                // Without a declared total, the totals row is used as the target.
                if (double.IsNaN(foot)) foot = k.StartsWith("net") ? l.RowNet : l.RowGross;
                bool au; PalNum.Val aex; char used = PalNum.Resolve(vs, m => sumOf(kv.Value, how, m) * f, foot, out au, out aex, sep);
                if (au) l.Checks.Add(L8(colName(kv.Value), aex, used));
                marks[k] = used;
            }
            // Per line: one pass over the rows, reading each column once.
            var mk = new Dictionary<PalLine, PalCheck>();
            foreach (var x in raws) {
                var ln = x.Line;
                Func<string, double> val = key => {
                    int c; PalNum.Val v;
                    return wcol.TryGetValue(key, out c) && x.V.TryGetValue(c, out v) && v.Ok ? v.Get(marks[key]) * factor(c) : double.NaN;
                };
                ln.NetU = val("netunit"); ln.NetT = val("nettotal"); ln.GrossU = val("grossunit"); ln.GrossT = val("grosstotal");
                // Unit times quantity against the total, reported once per line (L5).
                double ms = (double)ln.Qty;
                foreach (string fst in new[] { "net", "gross" }) {
                    double u = fst == "net" ? ln.NetU : ln.GrossU;
                    double t = fst == "net" ? ln.NetT : ln.GrossT;
                    // Only the first mismatch on a line is reported, net before gross; the 1%
                    // tolerance is taken against the larger of the two figures.
                    if (!mk.ContainsKey(ln) && !double.IsNaN(u) && !double.IsNaN(t)
                            && Math.Abs(t - u * ms) > 0.01 * Math.Max(Math.Abs(t), Math.Abs(u * ms)) + 1e-9)
                        mk[ln] = new PalCheck { Code = "L5", Level = "W", Line = ln,
                            Args = new object[] { ln.Ref, ln.Part, new PalDec(t, 3), ln.Qty, new PalDec(u, 3) } };
                }
                // A per-carton column states the carton weight: the line's weight is that
                // carton's, once for each of the cartons the row spreads over.
                double nc = val("netctn"), gc = val("grossctn");
                if (double.IsNaN(ln.NetT) && !double.IsNaN(nc)) ln.NetT = nc * x.Ctns;
                if (double.IsNaN(ln.GrossT) && !double.IsNaN(gc)) ln.GrossT = gc * x.Ctns;
                // Unit and total are filled from each other through the quantity; a quantity of
                // zero leaves the unit unknown.
                if (double.IsNaN(ln.NetU) && !double.IsNaN(ln.NetT) && ms > 0) ln.NetU = ln.NetT / ms;
                if (double.IsNaN(ln.NetT) && !double.IsNaN(ln.NetU)) ln.NetT = ln.NetU * ms;
                if (double.IsNaN(ln.GrossU) && !double.IsNaN(ln.GrossT) && ms > 0) ln.GrossU = ln.GrossT / ms;
                if (double.IsNaN(ln.GrossT) && !double.IsNaN(ln.GrossU)) ln.GrossT = ln.GrossU * ms;
                l.Lines.Add(ln);
            }

            // The sums stay raw, so the displayed rounding does not accumulate across rows.
            double oe = l.Lines.Where(x => !double.IsNaN(x.NetT)).Sum(x => x.NetT);
            double of = l.Lines.Where(x => !double.IsNaN(x.GrossT)).Sum(x => x.GrossT);
            bool anyNet = l.Lines.Any(x => !double.IsNaN(x.NetT));
            bool anyGross = l.Lines.Any(x => !double.IsNaN(x.GrossT));

            // An ambiguous totals-row figure is read in whichever mark comes within 5% of the
            // lines' sum; otherwise it stays unread.
            Func<PalNum.Val, double, double, double> partFit = (v, sum, f) => {
                if (!v.Ok || !v.Amb || sum <= 0) return double.NaN;
                double d = v.Get('.') * f, cm = v.Get(',') * f;
                // On a tie the dot reading wins.
                double pick = Math.Abs(d - sum) <= Math.Abs(cm - sum) ? d : cm;
                return Math.Abs(pick - sum) <= 0.05 * sum ? pick : double.NaN;
            };
            if (l.RowQty < 0) {
                var qd = partFit(band(qc), (double)l.Lines.Sum(x => x.Qty), 1);
                if (!double.IsNaN(qd) && qd < MaxQty) l.RowQty = (decimal)Math.Round(qd, 6);
            }
            if (double.IsNaN(l.RowNet) && wcol.TryGetValue("nettotal", out int cni))
                l.RowNet = partFit(band(cni), oe, factor(cni));
            if (double.IsNaN(l.RowGross) && wcol.TryGetValue("grosstotal", out int cgi))
                l.RowGross = partFit(band(cgi), of, factor(cgi));
            // The declared totals share one decimal mark, settled against the lines' sums.
            var fv = cbms.ToList();
            bool am2; PalNum.Val ex2;
            // The declared totals are settled against the gross when both the footer and the lines
            // have one, else against the net.
            char cm2 = PalNum.Resolve(nets.Concat(grosses).Concat(fv).ToList(),
                    m => grosses.Count > 0 && anyGross ? grosses.Max(v => v.Get(m))
                       : nets.Count > 0 && anyNet ? nets.Max(v => v.Get(m)) : double.NaN,
                    grosses.Count > 0 && anyGross ? of
                    : nets.Count > 0 && anyNet ? oe : double.NaN, out am2, out ex2, '.');
            if (am2) l.Checks.Add(L8(new PalSub("palFooter"), ex2, cm2));
            if (nets.Count > 0) l.DeclNet = nets.Max(v => v.Get(cm2));
            if (grosses.Count > 0) l.DeclGross = grosses.Max(v => v.Get(cm2));
            if (fv.Count > 0) l.DeclCbm = fv.Max(v => v.Get(cm2));
            // Without a declared total, the totals row stands in as the declaration.
            if (double.IsNaN(l.DeclNet)) l.DeclNet = l.RowNet;
            if (double.IsNaN(l.DeclGross)) l.DeclGross = l.RowGross;

            var kgs = segs.Where(sg => sg.Kg != null).ToList();
            bool am; PalNum.Val ex;
            char m2 = PalNum.Resolve(kgs.Select(sg => sg.Kg).ToList(),
                    m => kgs.Sum(sg => sg.KgTotal ? sg.Kg.Get(m) : sg.Kg.Get(m) * (sg.B - sg.A + 1)),
                    l.DeclGross, out am, out ex, '.');
            if (am) l.Checks.Add(L8(new PalSub("palFooter"), ex, m2));
            var sizes = segs.Where(sg => sg.Size != null).ToList();
            Func<PalImport.Seg, char, double> cbmOf = (sg, m) => {
                double fc = UnitMm(sg, m);
                // The sides are turned into metres before they are multiplied; 1200×800×1000 mm
                // over one package gives 0.96 m³.
                return sg.Size[0].Get(m) * fc / 1000 * sg.Size[1].Get(m) * fc / 1000
                    * sg.Size[2].Get(m) * fc / 1000 * (sg.B - sg.A + 1);
            };
            char m3 = PalNum.Resolve(sizes.SelectMany(sg => sg.Size).ToList(),
                    m => sizes.Sum(sg => cbmOf(sg, m)), l.DeclCbm, out am, out ex, '.');
            if (am) l.Checks.Add(L8(new PalSub("palFooter"), ex, m3));

            // ---- the table that already lists cases x weight x size ----
            var pk = new Dictionary<int, PalPackage>();
            var pw = pkgRows.Where(x => x.Kg != null).ToList();
            char m5 = PalNum.Resolve(pw.Select(x => x.Kg).ToList(), m => pw.Sum(x => x.Kg.Get(m) * x.KgF * (x.B - x.A + 1)), l.DeclGross, out am, out ex, sep);
            if (am && pkt != null) l.Checks.Add(L8(pkt.Hd.Title.ContainsKey(pkt.Kg) ? (object)pkt.Hd.Title[pkt.Kg] : new PalSub("palFooter"), ex, m5));
            foreach (var x in pkgRows)
                for (int p = x.A; p <= x.B && p <= MaxCase; p++) {
                    if (!pk.TryGetValue(p, out PalPackage o)) pk[p] = o = new PalPackage { Key = p.ToString(IC), No = p };
                    o.From = "table";
                    if (o.Kind == "") o.Kind = x.Kind;
                    // The first source to give a package a weight or a size keeps it; a table,
                    // read first, wins over the segments.
                    if (double.IsNaN(o.Kg) && x.Kg != null) o.Kg = x.Kg.Get(m5) * x.KgF;
                    if (o.L == 0 && x.Mm != null) { o.L = x.Mm[0]; o.W = x.Mm[1]; o.H = x.Mm[2]; }
                }

            // ---- the segments of the free text ----
            var segTook = new HashSet<int>();
            foreach (var it in segs) {
                int n = it.B - it.A + 1;
                double kg = it.Kg == null ? double.NaN : it.KgTotal ? it.Kg.Get(m2) / n : it.Kg.Get(m2);
                int[] ps = null;
                if (it.Size != null) {
                    double fc = UnitMm(it, m3);
                    var v3 = it.Size.Select(v => v.Get(m3) * fc).ToArray();
                    if (v3.All(v => v > 0 && v < 1e6)) ps = v3.Select(v => (int)Math.Round(v)).ToArray();
                }
                for (int p = it.A; p <= it.B; p++) {
                    if (!pk.TryGetValue(p, out PalPackage o)) pk[p] = o = new PalPackage { Key = p.ToString(IC), No = p };
                    // A package that already came from a table stays marked as a table package.
                    if (o.From == "") o.From = "footer";
                    if (o.Kind == "") o.Kind = it.Kind;
                    // segTook records which packages got their weight from a segment, so that only
                    // those can be taken back.
                    if (double.IsNaN(o.Kg) && !double.IsNaN(kg)) { o.Kg = kg; segTook.Add(p); }
                    if (o.L == 0 && ps != null) { o.L = ps[0]; o.W = ps[1]; o.H = ps[2]; }
                }
            }
            int top = segs.Count == 0 ? 0 : segs.Max(sg => sg.B);
            top = Math.Max(top, pkgRows.Count == 0 ? 0 : Math.Min(MaxCase, pkgRows.Max(x => x.B)));

            // Each line's cases: "X/Y" is read as POS X OF Y or as a list of two; a range wider
            // than the declared count is no range.
            var lncs = new List<KeyValuePair<PalLine, List<CaseItem>>>();
            var offs = new Dictionary<PalLine, int[]>();
            // A case range is rejected only when it is wider than the declared count, the highest
            // package seen, or 999, whichever is largest.
            int span = Math.Max(Math.Max(l.DeclCount, top), 999);
            long lines = 0;
            foreach (var ln in l.Lines) {
                var m2_ = OfRx.Match(ln.CaseText);
                if (m2_.Success) { offs[ln] = new[] { int.Parse(m2_.Groups["a"].Value, IC), int.Parse(m2_.Groups["b"].Value, IC) };
                    // An X/Y line counts as two pairs toward the limit.
                    lncs.Add(new KeyValuePair<PalLine, List<CaseItem>>(ln, null)); lines += 2; continue; }
                var its = Cases(ln.CaseText);
                if (its != null && its.Any(it => it.B - it.A + 1 > span)) its = null;
                lncs.Add(new KeyValuePair<PalLine, List<CaseItem>>(ln, its));
                if (its != null) { foreach (var it in its) { top = Math.Max(top, it.B); lines += it.B - it.A + 1; } } else lines++;
            }
            // The book is refused once the lines would expand to more than MaxPairs case pairs.
            if (lines > MaxPairs) { l.Problem = L.F("palBookTooLarge", name); return; }
            // The package count used for "X of Y": the declared count, else the highest case
            // number seen, else -1.
            int need = l.DeclCount > 0 ? l.DeclCount : top > 0 ? top : -1;

            // No case column at all: said once, with the way to map one.
            bool noCaseCol = cs < 0 && !hasPlt;
            if (noCaseCol)
                l.Checks.Add(new PalCheck { Code = "L1", Variant = "n", Level = "W",
                    Args = new object[] { new PalSub("palMapBtn") } });

            foreach (var kv in lncs) { int[] o; offs.TryGetValue(kv.Key, out o); Share(l, kv.Key, kv.Value, o, need, noCaseCol); }

            var sb = new HashSet<string>(l.Lines.SelectMany(x => x.Shares).Select(x => x.Key).Where(k => k != "0"));
            foreach (var k in pk.Keys) sb.Add(k.ToString(IC));

            // ---- a segment weight that equals the declared gross total is the total, not a
            // package's weight, when the packages already weigh more than the total: it is
            // taken back from its packages and said (P6).
            var pending = new List<KeyValuePair<PalPackage, double>>();
            if (sb.Count > 1 && !double.IsNaN(l.DeclGross) && l.DeclGross > 0) {
                double tot = l.DeclGross;
                double left = pk.Values.Where(x => !double.IsNaN(x.Kg)).Sum(x => x.Kg);
                foreach (var it in segs.Where(x => x.Kg != null).OrderBy(x => x.A)) {
                    double g = it.Kg.Get(m2);
                    double each = it.KgTotal ? g / (it.B - it.A + 1) : g;
                    // Only a segment weight within 0.5% of the declared gross, while the packages
                    // already weigh more than that total, is taken back.
                    if (Math.Abs(g - tot) > 0.005 * tot || left <= tot * 1.005) continue;
                    for (int p = it.A; p <= it.B; p++) {
                        var o = pk[p];
                        // Only packages whose weight came from this same segment, and still hold
                        // exactly its per-package share, are cleared.
                        if (double.IsNaN(o.Kg) || o.Kg != each || !segTook.Contains(p)) continue;
                        pending.Add(new KeyValuePair<PalPackage, double>(o, g));
                        left -= o.Kg; o.Kg = double.NaN;
                    }
                }
            }

            // A weight over a range with no "total" or "each" word was read as per package; this
            // is said as P7 so the reading can be checked.
            foreach (var it in kgs.Where(sg => sg.B > sg.A && !sg.KgTotal && !sg.Each && segTook.Contains(sg.A)
                    && !double.IsNaN(pk[sg.A].Kg)))
                l.Checks.Add(new PalCheck { Code = "P7", Level = "I", Package = it.A.ToString(IC),
                    Args = new object[] { it.A.ToString(IC), it.B.ToString(IC), it.Kg.Get(m2) } });

            // ---- the lines' shares into the package book ---------------
            // In a carton list a line's carton weight and box size become its packages' own
            // when no table or segment gave them.
            var taken = new Dictionary<PalPackage, double>();
            foreach (var x in raws) {
                var ln = x.Line;
                int nsh = ln.Shares.Count(y => y.Key != "0");
                double nt = double.NaN;
                int[] mm = null;
                bool seen = false;
                if (hasCtnCol && nsh > 0) {
                    int cg;
                    PalNum.Val o;
                    if (wcol.TryGetValue("grossctn", out cg) && x.V.TryGetValue(cg, out o) && o.Ok) {
                        nt = o.Get(marks["grossctn"]) * factor(cg);
                        seen = true;
                    } else if (!double.IsNaN(ln.GrossT)) nt = ln.GrossT / nsh;
                    Func<string, double> ufac = r => factor(col(r));
                    PalNum.Val[] three = x.V.TryGetValue(col("len"), out var lv) && x.V.TryGetValue(col("wid"), out var wv)
                        && x.V.TryGetValue(col("hgt"), out var hv) ? new[] { lv, wv, hv } : null;
                    mm = SizeMm(x.Dims, ufac("dims"), three,
                        new[] { ufac("len"), ufac("wid"), ufac("hgt") });
                    // A carton count column alone is enough to make the line's packages count as
                    // sourced from the table.
                    seen |= mm != null || cc >= 0;
                }
                foreach (var sh in ln.Shares) {
                    // A non-numeric key reads as 0, the unplaced package.
                    int.TryParse(sh.Key, NumberStyles.None, IC, out int k);
                    if (!pk.TryGetValue(k, out PalPackage o)) pk[k] = o = new PalPackage { Key = sh.Key, No = k };
                    o.Pieces += sh.Qty; o.Lines++;
                    if (!double.IsNaN(ln.GrossU)) o.ContentGross += ln.GrossU * (double)sh.Qty;
                    if (!double.IsNaN(ln.NetU))   o.ContentNet   += ln.NetU   * (double)sh.Qty;
                    if (k > 0 && hasPlt && o.Kind == "") o.Kind = "pallet";
                    if (k <= 0 || !hasCtnCol) continue;
                    // Only a package with no source yet becomes a table package here, and then
                    // only for a carton list.
                    if (o.From == "" && seen) { o.From = "table"; if (o.Kind == "") o.Kind = "carton"; }
                    if (o.From != "table") continue;
                    // Each line's share of the box weight, and the sizes the model carries;
                    // the totals are assigned after every line has been seen.
                    if (!double.IsNaN(nt)) { taken.TryGetValue(o, out double z); taken[o] = z + nt; }
                    if (o.L == 0 && mm != null) { o.L = mm[0]; o.W = mm[1]; o.H = mm[2]; }
                }
            }
            // A weight from a table or segment is never overwritten by the sum of the lines.
            foreach (var kv in taken) if (double.IsNaN(kv.Key.Kg)) kv.Key.Kg = kv.Value;

            // The numbered packages come first in order, then the unplaced package 0, and that one
            // only when a line landed in it.
            l.Packages = pk.Values.Where(x => x.No > 0).OrderBy(x => x.No)
                    .Concat(pk.Values.Where(x => x.No == 0)).Where(x => x.No > 0 || x.Lines > 0).ToList();
            foreach (var x in blanks)
                l.Checks.Add(new PalCheck { Code = "L7", Level = "I", Line = x.Line,
                    Package = x.Line.Shares.Count > 0 ? x.Line.Shares[0].Key : "0",
                    Args = new object[] { x.Line.Ref, x.Line.Part, hasPlt ? x.Plt : x.Line.CaseText } });

            // Checks stamped with the package they concern, so clicking a package finds them.
            foreach (var kv in mk) { kv.Value.Package = kv.Key.Shares.Count > 0 ? kv.Key.Shares[0].Key : "0"; l.Checks.Add(kv.Value); }

            // Net above gross on one line, reported at the first precision that shows it.
            foreach (var ln in l.Lines)
                if (!double.IsNaN(ln.NetU) && !double.IsNaN(ln.GrossU) && ln.NetU > ln.GrossU + 1e-9) {
                    int d = 2;
                    // The precision starts at two decimals and rises, to at most six, until the
                    // rounded net shows as above the rounded gross.
                    while (d < 6 && Math.Round(ln.NetU, d, MidpointRounding.AwayFromZero) <=
                            Math.Round(ln.GrossU, d, MidpointRounding.AwayFromZero)) d++;
                    l.Checks.Add(new PalCheck { Code = "L4", Level = "W", Line = ln,
                        Package = ln.Shares.Count > 0 ? ln.Shares[0].Key : "",
                        Args = new object[] { ln.Ref, ln.Part, new PalDec(ln.NetU, d), new PalDec(ln.GrossU, d) } });
                }

            // ---- package consistency -----------------------------------
            var anyk = l.Packages.Where(x => x.No > 0).ToList();
            // The kinds the packages actually came out as, for the declared kinds to close against.
            var foundKinds = new Dictionary<string, int>();
            foreach (var x in anyk) if (x.Kind != "") { foundKinds.TryGetValue(x.Kind, out int nn); foundKinds[x.Kind] = nn + 1; }
            var unsourced = anyk.Where(x => x.From == "").ToList();
            foreach (var x in unsourced) {
                var p1 = new PalCheck { Code = "P1", Level = "W", Package = x.Key,
                    Args = new object[] { x.Key, anyGross ? (object)x.ContentGross : x.Pieces } };
                if (!anyGross) p1.Variant = "p";
                l.Checks.Add(p1);
            }
            foreach (var x in anyk.Where(x => x.Lines == 0 && (!double.IsNaN(x.Kg) || x.L > 0)))
                l.Checks.Add(new PalCheck { Code = "P2", Level = "W", Package = x.Key, Args = new object[] { x.Key } });
            foreach (var kv in pending) l.Checks.Add(new PalCheck { Code = "P6", Level = "W", Package = kv.Key.Key, Args = new object[] { kv.Key.Key, kv.Value } });
            // One declared kind short of its count, and packages of no kind and no source that
            // fit in the gap: they are of that kind.
            var bad = l.DeclKinds.Where(k => k.Value > (foundKinds.TryGetValue(k.Key, out int fo) ? fo : 0)).ToList();
            var bar = unsourced.Where(x => x.Kind == "").ToList();
            if (bad.Count == 1 && bar.Count > 0) {
                int had;
                foundKinds.TryGetValue(bad[0].Key, out had);
                // Packages of no kind are given the short kind only when exactly one kind is short
                // and all of them fit in its gap.
                if (bar.Count <= bad[0].Value - had)
                    foreach (var x in bar) { x.Kind = bad[0].Key; x.KindDeduced = true; }
            }
            foreach (var x in anyk)
                if (!double.IsNaN(x.Kg) && x.ContentGross > 0) {
                    double box = x.ContentGross;
                    // Lighter than the contents by more than 10 kg or 2%, whichever is larger, is
                    // P3; heavier than 130% of the contents plus 60 kg is P4.
                    if (x.Kg < box - Math.Max(10, 0.02 * box))
                        l.Checks.Add(new PalCheck { Code = "P3", Level = "W", Package = x.Key,
                            Args = new object[] { x.Key, x.Kg, box, box - x.Kg } });
                    else if (x.Kg > box * 1.3 + 60)
                        l.Checks.Add(new PalCheck { Code = "P4", Level = "W", Package = x.Key,
                            Args = new object[] { x.Key, x.Kg, box, x.Kg - box } });
                }
            foreach (var x in anyk.Where(x => !double.IsNaN(x.Kg) && x.Kg > 0 && x.Cbm > 0)) {
                double rho = x.Kg / x.Cbm;
                // A density outside 50 to 3000 kg per m³ is reported as P5.
                if (rho < 50 || rho > 3000)
                    l.Checks.Add(new PalCheck { Code = "P5", Level = "W", Package = x.Key,
                        Args = new object[] { x.Key, Math.Round(rho) } });
            }

            // ---- totals vs declarations -------------------------------
            double n0 = !double.IsNaN(l.DeclNet) ? l.DeclNet : l.RowNet;   // weights: declared wins
            double g0 = !double.IsNaN(l.DeclGross) ? l.DeclGross : l.RowGross;
            if (anyNet && !double.IsNaN(n0) && Math.Abs(oe - n0) > 0.005 * n0)
                l.Checks.Add(new PalCheck { Code = "T2", Level = "W", Args = new object[] { new PalSub("palNetWt"), n0, oe } });
            if (anyGross && !double.IsNaN(g0) && Math.Abs(of - g0) > 0.005 * g0)
                l.Checks.Add(new PalCheck { Code = "T2", Level = "W", Args = new object[] { new PalSub("palGrossWt"), g0, of } });
            var tq = l.Lines.Sum(x => x.Qty);
            // The pieces against the totals row, within half a percent.
            if (l.RowQty >= 0 && Math.Abs((double)tq - (double)l.RowQty) > 0.005 * (double)l.RowQty)
                l.Checks.Add(new PalCheck { Code = "T1", Variant = "q", Level = "W", Args = new object[] { new PalSub("palColPieces"), l.Lines.Sum(x => x.Qty), l.RowQty } });
            // Where a total was declared outside the table, the totals row is checked as well.
            if (footNet && anyNet && !double.IsNaN(l.RowNet) && Math.Abs(oe - l.RowNet) > 0.005 * l.RowNet)
                l.Checks.Add(new PalCheck { Code = "T1", Level = "W", Args = new object[] { new PalSub("palNetWt"), oe, l.RowNet } });
            if (footGross && anyGross && !double.IsNaN(l.RowGross) && Math.Abs(of - l.RowGross) > 0.005 * l.RowGross)
                l.Checks.Add(new PalCheck { Code = "T1", Level = "W", Args = new object[] { new PalSub("palGrossWt"), of, l.RowGross } });
            // The declared package count against the packages built.
            if (l.DeclCount >= 0 && l.DeclCount != anyk.Count)
                l.Checks.Add(new PalCheck { Code = "T3", Level = "W", Args = new object[] { l.DeclCount, anyk.Count } });

            // The packages' weights and volumes against the declared totals.
            var anyPk = l.Packages.Where(x => x.No > 0).ToList();
            var hasW = anyPk.Where(x => !double.IsNaN(x.Kg)).ToList();
            var hasV = anyPk.Where(x => x.Cbm > 0).ToList();
            double sw = hasW.Sum(x => x.Kg), sv = hasV.Sum(x => x.Cbm);
            bool badW = hasW.Count > 0 && !double.IsNaN(l.DeclGross) && Math.Abs(sw - l.DeclGross) > 0.005 * l.DeclGross;
            bool badV = hasV.Count > 0 && !double.IsNaN(l.DeclCbm)   && Math.Abs(sv - l.DeclCbm)   > 0.005 * l.DeclCbm;
            if (badW || badV)
                l.Checks.Add(new PalCheck { Code = "T4", Variant = badW && badV ? "" : badW ? "k" : "v", Level = "W",
                    Args = new object[] { sw, Math.Round(sv, 2), l.DeclGross, l.DeclCbm } });

            // A declared per-kind package count against what was actually built as that kind.
            // A file that declares no package kind costs nothing here.
            if (l.DeclKinds.Count > 0)
                foreach (string word in new[] { "pallet", "case", "carton" }) {
                    bool decl = l.DeclKinds.TryGetValue(word, out int nd);
                    foundKinds.TryGetValue(word, out int have);
                    // Each kind is compared whenever it was declared or built; a missing side
                    // counts as zero.
                    if ((decl || have > 0) && nd != have)
                        l.Checks.Add(new PalCheck { Code = "T5", Level = "I",
                            Args = new object[] { new PalSub("palKindPl_" + word), nd, have } });
                }
        }

        /// <summary>An L/C or invoice number as written, only when it is long enough and carries
        /// a digit.</summary>
        private static string Ident(Match m) {
            if (!m.Success) return "";
            // Trailing punctuation is trimmed off before the length test.
            string s = m.Groups["v"].Value.TrimEnd('.', '-', '/').ToUpperInvariant(); // =IGNORE user-language case only
            // An identifier under six characters, or one with no digit in it, is dropped as a
            // stray word.
            return s.Length >= 6 && s.Any(char.IsDigit) ? s : "";
        }

        /// <summary>A number whose decimal mark was settled by its total: the column or the
        /// declared totals it stood in, the text, and the value read.</summary>
        private static PalCheck L8(object column, PalNum.Val ex, char mark) {
            return new PalCheck { Code = "L8", Level = "W", Args = new object[] { column, ex.Text, ex.Get(mark), new PalSub("palRdThousands") } };
        }

        /// <summary>A segment's own size unit as mm: the unit written after its numbers, else a
        /// guess by magnitude.</summary>
        private static double UnitMm(PalImport.Seg s, char m) {
            double f = MmOf(s.Unit);
            if (f > 0) return f;
            double mx = s.Size.Max(v => v.Get(m));
            // With no unit written, the largest side picks the unit: under 10 is metres, up to 300
            // is centimetres, otherwise millimetres. For example 120×80×95 is read as cm, and
            // 1.2×0.8×0.95 as m.
            return mx < 10 ? 1000 : mx <= 300 ? 10 : 1;
        }

        private static string RowText(Xlsx.SheetRows s, int r) {
            var p = new List<string>();
            for (int c = 0; c < s.Rows[r].Count; c++) { string v = Cell(s, r, c); if (v != "") p.Add(v); }
            return string.Join(" ", p.ToArray());
        }

        private static bool IsTotals(Xlsx.SheetRows s, int r, int qc, IEnumerable<int> wcols) {
            string w = ""; for (int c = 0; c < s.Rows[r].Count && w == ""; c++) w = Cell(s, r, c);
            w = w.ToLowerInvariant().TrimEnd(':', '：', ' ');
            // The first non-empty cell must be exactly a total word, after a trailing colon is
            // dropped; "Total pieces" as a heading does not count.
            if (w != "total" && w != "totals" && w != "sum" && w != "grand total" && w != "合计" && w != "总计") return false;
            // The totals row must also carry a number under the quantity column or under one of
            // the weight columns.
            return new[] { qc }.Concat(wcols).Any(c => c >= 0 && Num(s, r, c).Ok);
        }

        /// <summary>How large a kind of package is: a pallet holds cases, a case holds cartons.
        /// Zero for anything else.</summary>
        private static int Rank(string kind) {
            if (kind == "carton") return 1;
            if (kind == "case") return 2;
            if (kind == "pallet") return 3;
            return 0;
        }

        /// <summary>True when a package of kind inner fits inside one of kind outer.</summary>
        private static bool Inside(string inner, string outer) { return Rank(inner) > 0 && Rank(outer) > Rank(inner); }

        private static string KindIn(string t) {
            var m = KindRx.Match(t);
            return !m.Success ? "" : m.Groups["p"].Success ? "pallet" : m.Groups["c"].Success ? "case" : "carton";
        }

        /// <summary>A weight written in pounds, as kilograms; any other unit (kg, 公斤) is
        /// returned unchanged.</summary>
        private static PalNum.Val Lbs(Match m, PalNum.Val v) {
            // Only a unit word that starts with "lb" converts; kg, 公斤 and 千克 pass through
            // unchanged.
            if (!v.Ok || !m.Groups["u"].Value.StartsWith("lb", StringComparison.OrdinalIgnoreCase)) return v;
            return new PalNum.Val {
                Text = v.Text,
                Dec = v.Dec * PalImport.LB, Th = v.Th * PalImport.LB,
                Amb = v.Amb, Mark = v.Mark, Evidence = v.Evidence };
        }

        /// <summary>A declared total as kilograms: converted when a pound word follows it, or,
        /// when the header said pounds (block), when no kilogram word follows it.</summary>
        private static PalNum.Val LbsTotal(string text, Match m, PalNum.Val v, bool block, ref bool byBlock) {
            // The unit word is looked for right where the matched number ends, through the \G
            // anchor.
            int a = m.Index + m.Length;
            if (!v.Ok) return v;
            bool word = LbsAfter.IsMatch(text, a);
            if (!word) {
                // With no pound word after the figure, it is converted only when the header spoke
                // of pounds and no kilogram word follows the figure.
                if (!block || KgAfter.IsMatch(text, a)) return v;
                byBlock = true; // converted on the header's word alone
            }
            return new PalNum.Val {
                Text = v.Text,
                Dec = v.Dec * PalImport.LB, Th = v.Th * PalImport.LB,
                Amb = v.Amb, Mark = v.Mark, Evidence = v.Evidence };
        }

        private static string KindOf(string word) {
            var w = word.ToLowerInvariant(); // =IGNORE user-language case only
            if (w.Contains("pallet") || w.StartsWith("plt") || w.StartsWith("skid")) return "pallet";
            if (w.Contains("case") || w.StartsWith("crate") || w.StartsWith("wooden")) return "case";
            if (w.StartsWith("carton") || w.StartsWith("ctn") || w.StartsWith("box")) return "carton";
            return "";
        }

        /// <summary>The declared totals and the declared package count, read from the text
        /// outside the segments.</summary>
        /// <returns>True when a total was converted from pounds only because the header said
        /// pounds.</returns>
        private static bool ReadTotals(PalList l, string outside, List<PalNum.Val> nets, List<PalNum.Val> grosses, List<PalNum.Val> cbms, bool lbBlock) {
            bool via = false;
            // Case count: "TOTAL: 12 PALLETS".
            var count = CountRx.Match(outside);
            int n;
            // Only the first count phrase in the text is taken as the declared count.
            if (count.Success && int.TryParse(count.Groups["n"].Value, NumberStyles.None, IC, out n)) {
                l.DeclCount = n;

                // A declaration split by kind in brackets right after the count keeps every
                // kind: "6 PACKAGES (5 CASES, 1 PALLET)".
                var trailer = new Regex(@"\G\s*[(（](?<in>[^)）]{0,200})[)）]").Match(outside, count.Index + count.Length);
                if (trailer.Success)
                    foreach (Match m in KindsRx.Matches(trailer.Groups["in"].Value)) {
                        string kd = KindOf(m.Groups["k"].Value);
                        int c;
                        if (kd != "" && int.TryParse(m.Groups["n"].Value, NumberStyles.None, IC, out c)) {
                            int o;
                            l.DeclKinds.TryGetValue(kd, out o);
                            // The same kind named twice adds up: "2 CASES, 3 CASES" gives five
                            // cases.
                            l.DeclKinds[kd] = o + c;
                        }
                    }
            }
            // A net/gross pair is read first and then blanked out with spaces, so the single
            // label reads below do not read it again and every position still points where it
            // pointed in the original string.
            var cut = new StringBuilder(outside);
            // Pairs are read before the single labels, because NetRx and GrossRx would otherwise
            // read the pair's first number under both labels.
            foreach (Match m in PairRx.Matches(outside)) {
                var da = PalNum.Read(m.Groups["a"].Value);
                var db = PalNum.Read(m.Groups["b"].Value);
                bool grs = m.Groups["gn"].Success;
                // In a "G.W/N.W" pair the first number is the gross; in "N.W/G.W" the parts are
                // swapped.
                if (da.Ok && db.Ok) { grosses.Add(grs ? da : db); nets.Add(grs ? db : da); }
                for (int i = m.Index; i < m.Index + m.Length; i++) cut[i] = ' ';
            }
            string stripped = cut.ToString();

            foreach (Match m in NetRx.Matches(stripped)) {
                var num = LbsTotal(stripped, m, PalNum.Read(m.Groups["n"].Value), lbBlock, ref via);
                if (num.Ok) { nets.Add(num); }
            }
            foreach (Match m in GrossRx.Matches(stripped)) {
                var num = LbsTotal(stripped, m, PalNum.Read(m.Groups["n"].Value), lbBlock, ref via);
                if (num.Ok) { grosses.Add(num); }
            }
            foreach (Match m in CbmRx.Matches(stripped)) {
                var num = PalNum.Read(m.Groups["n"].Value);
                if (num.Ok) cbms.Add(num);
            }
            return via;
        }

        /// <summary>The text with every segment's own window replaced by a line break, so a
        /// segment's figures are never read as declared totals.</summary>
        private static string Outside(string f, List<Seg> segs) {
            var o = new StringBuilder(f.Length);
            int at = 0;
            // Segments go in text order; at only moves forward, so overlapping windows are never
            // written twice.
            foreach (var x in segs.OrderBy(x => x.From)) {
                if (x.From > at) o.Append(f, at, x.From - at);
                // The line break keeps text on either side of a cut window from running together
                // into one match.
                o.Append('\n');
                at = Math.Max(at, x.To);
            }
            if (at < f.Length) o.Append(f, at, f.Length - at);
            return o.ToString();
        }

        /// <summary>Which of the two weight labels stands last in the text before a number —
        /// "N.W: .. G.W: .." puts the number under G.W.</summary>
        private static char LabelOf(string s) {
            int g = -1, n = -1;
            foreach (Match m in GrossLabel.Matches(s)) g = m.Index;
            foreach (Match m in NetLabel.Matches(s)) n = m.Index;
            // When both labels appear, the one written later wins; when neither does, the result
            // is 0 and the number is treated as unlabelled.
            if (g >= 0 || n >= 0) return g > n ? 'g' : 'n';
            return '\0';
        }

        /// <summary>True when a total phrase belongs to the segment before it: a count of a
        /// smaller kind than the segment's, or the segment's own number of packages; a weight
        /// right after it; or a labelled total after a range.</summary>
        private static bool OwnPhrase(string f, Match ph, string sofar, int a, int b) {
            int pe = ph.Index + ph.Length;
            var ca = CountAfterRx.Match(f, pe);
            if (ca.Success) {
                int c;
                // "CASE 1: TOTAL 3 CARTONS" is the case's own content, since a carton fits inside
                // a case; a count equal to the range width ("1-4 TOTAL 4 CASES") is also the
                // segment's own.
                return Inside(KindOf(ca.Groups["k"].Value), KindIn(sofar))
                        || (b > a && int.TryParse(ca.Groups["n"].Value, NumberStyles.None, IC, out c) && c == b - a + 1);
            }
            // A weight right after the phrase stays with a range, or with a single package whose
            // text ends on a weight label.
            if (OwnTotalRx.Match(f, pe).Success) return b > a || LabelEndRx.IsMatch(sofar);
            // With nothing after it, only a spaced total followed by a colon or a count stays with
            // a range.
            return b > a && ph.Groups["g"].Success;
        }

        /// <summary>Where a segment's own block ends: at the first weight that is no longer the
        /// segment's — a second gross, a net after the net was claimed, or a figure standing
        /// after a size or a total phrase — and at the text's end otherwise.</summary>
        private static int OwnEnd(string t, Match pm, List<Match> kgm, int a, int b) {
            var all = new List<Match>(kgm);
            if (pm.Success) all.Add(pm);
            all.Sort((x, y) => x.Index.CompareTo(y.Index));
            double kg = double.NaN, other = double.NaN;
            bool claimed = false;
            int from = 0;
            // A weight standing after the block's size belongs to what follows the size.
            var sz = SizeRx.Match(t);
            int szEnd = sz.Success ? sz.Index + sz.Length : int.MaxValue;
            foreach (Match m in all) {
                bool biggest = ReferenceEquals(m, pm);
                string label = biggest ? "" : t.Substring(from, m.Index - from);
                int at = biggest ? m.Index : from + FirstLabel(label);
                double amount = double.NaN;
                char mk = 'g';
                if (biggest) {
                    var num = PalNum.Read(m.Groups[m.Groups["gn"].Success ? "a" : "b"].Value);
                    if (num.Ok) amount = num.Get('.');
                } else {
                    var num = PalNum.Read(m.Groups["n"].Value);
                    if (num.Ok) amount = num.Get('.');
                    mk = LabelOf(label);
                }
                from = m.Index + m.Length;
                // A number with no label is skipped once an unlabelled figure has already been
                // kept, so only the first unlabelled weight counts toward the end test.
                if (double.IsNaN(amount) || (mk == 0 && !double.IsNaN(other))) continue;
                var back = Math.Max(0, at - 40);
                // A total word within 40 characters before the number moves the cut back to that
                // word, so "TOTAL" goes with what follows it.
                var end = TotalEndRx.Match(t.Substring(back, at - back)); // a "TOTAL" just before
                bool stands = szEnd <= at || end.Success;
                // A second gross always ends the block; a first gross ends it only when an
                // unlabelled figure came first and this one stands after the size or a total
                // phrase.
                bool ends = mk == 'g' ? !double.IsNaN(kg) || (!double.IsNaN(other) && stands)
                          : mk == 'n' && (claimed || (double.IsNaN(kg) && !double.IsNaN(other) && stands));
                if (ends && b > a && mk == 'g') {
                    // A gross that is the per-package weight times the range is the range's total.
                    double per = !double.IsNaN(kg) ? kg : other;
                    // Over a range, a gross equal to the per-package weight times the count
                    // (within 0.5%) is the range's own total and does not end the block: 100 kg
                    // each over 1-3 with a gross of 300.
                    if (Math.Abs(amount - per * (b - a + 1)) <= 0.005 * Math.Abs(amount)) ends = false;
                }
                if (ends) return end.Success ? back + end.Index : at;
                // The pair counts as the block's gross and also claims its net, so a later net
                // ends the block.
                if (biggest) { kg = amount; claimed = true; }
                else if (mk == 'g') { if (double.IsNaN(kg)) kg = amount; }
                else if (mk == 'n') claimed = true;
                else if (double.IsNaN(other)) other = amount;
            }
            return t.Length;
        }

        private static int FirstLabel(string label) {
            var g = GrossLabel.Match(label);
            var n = NetLabel.Match(label);
            int at = label.Length;
            if (g.Success) at = Math.Min(at, g.Index);
            if (n.Success) at = Math.Min(at, n.Index);
            return at;
        }

        /// <summary>Every "NO. a" or "NO. a - b" in the running text. Each one's block — up to
        /// the next such mark or the line's end — is read for its own weight and size, with a
        /// total phrase that is not the segment's own ending the block.</summary>
        private static List<Seg> Segments(string f) {
            var out_ = new List<Seg>();
            var at = SegRx.Matches(f).Cast<Match>().ToList();
            var ph = PhraseRx.Matches(f).Cast<Match>().ToList();
            for (int x = 0; x < at.Count; x++) {
                var m = at[x];
                int a, b;
                if (!int.TryParse(m.Groups["a"].Value, NumberStyles.None, IC, out a)) continue;
                if (!m.Groups["b"].Success) b = a;
                else if (!int.TryParse(m.Groups["b"].Value, NumberStyles.None, IC, out b)) continue;
                // A range must start at 1 or more, run upward and cover at most a thousand
                // packages; anything else is no segment.
                if (a < 1 || b < a || b - a > 999) continue;
                int from = m.Index + m.Length;
                int to = x + 1 < at.Count ? at[x + 1].Index : f.Length;
                // A segment never reaches past its own line, even when the next mark is further
                // on.
                int cut = f.IndexOf('\n', from, to - from); // the mark's line ends there
                if (cut >= 0) to = cut;
                int lo = 0, hi = ph.Count;
                // Binary search for the first total phrase at or after the mark's end; PhraseRx
                // matches come in text order, so the list is sorted by Index.
                while (lo < hi) { int mid = (lo + hi) / 2; if (ph[mid].Index < from) lo = mid + 1; else hi = mid; }
                for (int y = lo; y < ph.Count && ph[y].Index < to; y++) {
                    var h = ph[y];
                    // A phrase ends the block early when a weight or a size already stands between
                    // the mark and it, or when OwnPhrase finds it is not this segment's own total;
                    // otherwise the total phrase is read as part of the segment.
                    if (KgRx.IsMatch(f.Substring(from, h.Index - from)) || SizeRx.IsMatch(f.Substring(from, h.Index - from))
                            || !OwnPhrase(f, h, f.Substring(from, h.Index - from), a, b)) { to = h.Index; break; }
                }
                string block = f.Substring(from, to - from);
                var pm = PairRx.Match(block);
                var kgm = KgRx.Matches(block).Cast<Match>()
                        .Where(w => !pm.Success || w.Index < pm.Index || w.Index >= pm.Index + pm.Length).ToList();
                // OwnEnd may cut the block shorter still, at the first weight that belongs to what
                // follows; the kg matches past the cut are dropped so they are not read twice.
                int own = OwnEnd(block, pm, kgm, a, b); // its own block's numbers, and nobody else's
                if (own < block.Length) {
                    to = from + own;
                    block = block.Substring(0, own);
                    kgm = kgm.Where(w => w.Index + w.Length <= own).ToList();
                }
                var seg = new Seg { A = a, B = b, From = m.Index, To = to, Kind = KindIn(block) };
                int u = 0;
                PalNum.Val net = null, gross = null;
                int anchor = -1;
                string before = "", behind = "";
                // A pair's gross is the segment's gross; the pair is then blanked out.
                if (pm.Success && pm.Index + pm.Length <= block.Length) {
                    var v = PalNum.Read(pm.Groups[pm.Groups["gn"].Success ? "a" : "b"].Value);
                    if (v.Ok) { gross = v; anchor = pm.Index + pm.Length; before = block.Substring(0, pm.Index); }
                    block = block.Substring(0, pm.Index) + new string(' ', pm.Length)
                            + block.Substring(pm.Index + pm.Length);
                }
                foreach (var k in kgm) {
                    string role = block.Substring(u, k.Index - u);
                    u = k.Index + k.Length;
                    var num = Lbs(k, PalNum.Read(k.Groups["n"].Value)); // an LBS value is read as KG
                    if (!num.Ok) continue;
                    char lab = LabelOf(role);
                    // The first weight under a gross label is the gross; the first one that is not
                    // labelled net becomes the net fallback, so a plain "250 KG" still gives the
                    // segment a weight.
                    if (gross == null && lab == 'g') { gross = num; anchor = u; before = role; }
                    else if (net == null && lab != 'n') { net = num; if (gross == null) anchor = u; behind = role; }
                }
                // Gross wins; without one, the unlabelled weight stands in.
                seg.Kg = gross ?? net;
                // Over a range, the weight is the range's total when "total" follows it, or when
                // its label says total and not each/per.
                if (seg.Kg != null && b > a) {
                    string why = gross != null ? before : behind;
                    var tail = block.Substring(Math.Max(0, anchor));
                    bool unitless = Regex.IsMatch(tail, @"^\s*(?:in\s+)?(?:total|ttl)(?![A-Za-z])", RO);
                    bool labelled = Regex.IsMatch(why, @"(?<![A-Za-z])(?:total|ttl)(?![A-Za-z])", RO);
                    bool perbox = Regex.IsMatch(why, @"(?<![A-Za-z])(?:each|per)(?![A-Za-z])|@", RO)
                        || Regex.IsMatch(tail, @"^\s*(?:each|per)(?![A-Za-z])", RO);
                    // "1-5 500 KG TOTAL" is a total; "TOTAL 500 KG EACH" is not, because a
                    // per-package word in the label beats the total word.
                    seg.KgTotal = unitless || (labelled && !perbox);
                    seg.Each = perbox;
                }
                var size = SizeRx.Match(block);
                if (size.Success) {
                    var tri = new[] {
                        PalNum.Read(size.Groups["x"].Value),
                        PalNum.Read(size.Groups["y"].Value),
                        PalNum.Read(size.Groups["z"].Value) };
                    if (tri.All(v => v.Ok && v.Dec > 0)) {
                        seg.Size = tri; seg.Unit = size.Groups["u"].Value.ToLowerInvariant();
                    }
                }
                // A mark with neither weight nor size makes no segment and leaves nothing to cut
                // out of the text.
                if (seg.Kg != null || seg.Size != null) out_.Add(seg);
            }
            return out_;
        }

        // ------------------------------------------------------------------
        // Cases

        /// <summary>The case column: "1-20, 22-28" / "1,2,3" / "1-16: 200PCS". Each item is a
        /// number or a range of at least one, with an optional quantity per case.</summary>
        /// <remarks>Nothing here can throw: an item is anchored, its numbers are at most five
        /// digits, a quantity is parsed with TryParse and bounded, and a separator must be
        /// ; , &amp; / or "and". Anything else is not a case list.</remarks>
        private static List<CaseItem> Cases(string text) {
            // Any character outside an item or a separator rejects the whole text, so a
            // description put in a case column is never read as case numbers.
            var t = (text ?? "").Trim();
            if (t == "") return null;
            var ans = new List<CaseItem>();
            int pos = 0;
            while (pos < t.Length) {
                var m = ItemRx.Match(t, pos);
                // A zero-length match here would loop forever, so it is treated as a failure.
                if (!m.Success || m.Length == 0) return null;
                var it = new CaseItem { A = int.Parse(m.Groups["a"].Value, IC) };
                it.B = m.Groups["b"].Success ? int.Parse(m.Groups["b"].Value, IC) : it.A;
                if (m.Groups["q"].Success) {
                    decimal qd;
                    // A quantity is capped at a billion pieces per case.
                    if (!decimal.TryParse(m.Groups["q"].Value, NumberStyles.AllowDecimalPoint, IC, out qd) || qd >= 1000000000) return null;
                    it.Q = qd;
                }
                // Case numbers run from 1 to MaxCase, and a range must run upward; "5-3" is not a
                // case list.
                if (it.A < 1 || it.B < it.A || it.B > MaxCase) return null;
                ans.Add(it);
                pos = m.Index + m.Length;
                if (pos >= t.Length) break;
                var s = SepRx.Match(t, pos);
                // Two items must be parted by a separator; "1 2" is not a list.
                if (!s.Success || s.Length == 0) return null;
                pos = s.Index + s.Length;
            }
            return ans.Count > 0 ? ans : null;
        }

        /// <summary>A single quantity across several cases: as even as whole numbers allow, the
        /// first cases taking the remainder, so the stated total closes exactly — 800 over
        /// 160-162 is 267+267+266. A fraction or a negative stays on the first case. Uneven is
        /// reported by the caller.</summary>
        private static List<KeyValuePair<int, decimal>> Spread(decimal q, List<int> cases, out bool uneven) {
            uneven = false;
            var o = new List<KeyValuePair<int, decimal>>();
            // A single case takes the whole quantity, fractional or not.
            if (cases.Count == 1) { o.Add(new KeyValuePair<int, decimal>(cases[0], q)); return o; }
            // Only a whole, non-negative quantity is spread; anything else stays on the first case
            // and is reported as uneven.
            if (q != decimal.Truncate(q) || q < 0) {
                uneven = true;
                o.Add(new KeyValuePair<int, decimal>(cases[0], q));
                return o;
            }
            var each = (decimal)cases.Count;
            var even = decimal.Floor(q / each);
            var left = q - even * each;
            for (int x = 0; x < cases.Count; x++) {
                // The remainder goes one piece each to the first cases: 800 over three cases gives
                // 266 each and 2 left, so 267, 267, 266.
                var v = even + ((decimal)x < left ? 1 : 0);
                // Cases that would get zero pieces, when the quantity is smaller than the count,
                // are left out.
                if (v > 0) o.Add(new KeyValuePair<int, decimal>(cases[x], v));
            }
            uneven = left != 0;
            return o;
        }

        private static List<int> Expand(IEnumerable<CaseItem> items) {
            var o = new List<int>();
            foreach (var it in items) for (int x = it.A; x <= it.B; x++) o.Add(x);
            return o;
        }

        private static PalSub Describe(List<KeyValuePair<int, decimal>> s) {
            var p = new List<object>();
            for (int x = 0; x < s.Count; ) {
                int y = x;
                while (y + 1 < s.Count && s[y + 1].Key == s[y].Key + 1 && s[y + 1].Value == s[x].Value) y++;
                p.Add(y > x ? new PalSub("palSplitN", s[x].Key.ToString(IC), s[y].Key.ToString(IC), s[x].Value)
                            : new PalSub("palSplit1", s[x].Key.ToString(IC), s[x].Value));
                x = y + 1;
            }
            return new PalSub("", p.ToArray());
        }

        /// <summary>Builds the line's shares. "of" is a POS X OF Y reading; items==null is a line
        /// with no readable case; items with no quantities spread the line over their cases;
        /// items that all carry one are either a quantity for each case or the line's total
        /// split over ranges; a mix fills the stated cases first and spreads the rest.</summary>
        private static void Share(PalList l, PalLine ln, List<CaseItem> items, int[] of, int N, bool noCaseCol) {
            var each = new List<KeyValuePair<int, decimal>>();
            bool uneven = false;
            var findings = new List<PalCheck>();
            // A zero in X/Y is no case reading at all, and the line is left unplaced.
            if (of != null && (of[0] < 1 || of[1] < 1)) { of = null; items = null; }
            if (of != null) { // POS X OF Y when Y is the package count, else a list of two
                int a = of[0], b = of[1];
                // X/Y is "X of Y" only when Y equals the package count; 3/4 with four packages
                // puts the whole line in case 3.
                if (N > 0 && b == N && a <= b) {
                    ln.Reading = "of"; each.Add(new KeyValuePair<int, decimal>(a, ln.Qty));
                    // X/(X+1) could just as well be a list of two cases, so the reading chosen is
                    // reported.
                    if (b == a + 1) findings.Add(Line("L3", ln, ln.CaseText, new PalSub("palRdOf", a, b), new PalSub("palRdList", a + ", " + b)));
                } else {
                    ln.Reading = "list"; each = Spread(ln.Qty, new List<int> { a, b }, out uneven);
                    // Without a package count nothing backs either reading, so the list reading is
                    // reported.
                    if (N <= 0) findings.Add(Line("L3", ln, ln.CaseText, new PalSub("palRdList", a + ", " + b), new PalSub("palRdOf", a, b)));
                }
            } else if (items == null) {
                // The whole line stays unplaced (case 0).
                if (!noCaseCol) {
                    if (ln.CaseText.Trim() == "") { var ld1 = Line("L1", ln); ld1.Variant = "e"; findings.Add(ld1); }
                    else findings.Add(Line("L1", ln, ln.CaseText));
                }
                // Case 0 holds a line that could not be placed.
                each.Add(new KeyValuePair<int, decimal>(0, ln.Qty));
            } else if (items.All(x => x.Q < 0)) { // no quantities: the line spread over its cases
                var cs = Expand(items);
                ln.Reading = cs.Count > 1 ? "spread" : "";
                each = Spread(ln.Qty, cs, out uneven);
            } else if (items.All(x => x.Q >= 0)) {
                var quoted = items.Sum(x => x.Q * (x.B - x.A + 1));
                var each_ = items.Sum(x => x.Q);
                bool spans = items.Any(x => x.B > x.A);
                // A quantity for each case, unless only the per-range reading closes on the
                // line's quantity; a quantity that closes in neither reading is reported (L2).
                if (quoted == ln.Qty || !spans || each_ != ln.Qty) {
                    ln.Reading = spans ? "each" : "";
                    foreach (var it in items) for (int t = it.A; t <= it.B; t++) each.Add(new KeyValuePair<int, decimal>(t, it.Q));
                    // A per-case reading whose sum misses the line's quantity is reported, giving
                    // both readings' sums.
                    if (quoted != ln.Qty) findings.Add(L2(ln, quoted, each_));
                } else {
                    ln.Reading = "total";
                    foreach (var it in items) { var p = Spread(it.Q, Expand(new[] { it }), out var even); each.AddRange(p); uneven |= even; }
                }
            } else { // "2-5" and "8-9: 21PCS": the stated cases first, the rest over the others
                foreach (var it in items.Where(x => x.Q >= 0)) for (int t = it.A; t <= it.B; t++) each.Add(new KeyValuePair<int, decimal>(t, it.Q));
                var b = items.Where(x => x.Q >= 0).Sum(x => x.Q * (x.B - x.A + 1));
                var rest = ln.Qty - b;
                ln.Reading = "each";
                // The leftover is spread over the cases that have no quantity; this is always
                // reported as uneven, since the cases do not hold the same amount.
                if (rest > 0) { each.AddRange(Spread(rest, Expand(items.Where(x => x.Q < 0)), out uneven)); uneven = true; }
                else findings.Add(L2(ln, b, items.Where(x => x.Q >= 0).Sum(x => x.Q)));
            }

            var byCase = new Dictionary<int, PalShare>();
            foreach (var p in each) {
                // Zero and negative shares are dropped, so a case never shows an empty share.
                if (p.Value <= 0) continue;
                // A case named twice on one line has its pieces added into one share.
                if (byCase.TryGetValue(p.Key, out var sh)) sh.Qty += p.Value;
                else { byCase[p.Key] = sh = new PalShare { Key = p.Key.ToString(IC), Qty = p.Value }; ln.Shares.Add(sh); }
            }
            if (uneven) {
                // The case count in L9 is over every case the line named, including those that got
                // no pieces.
                var cs = items != null ? Expand(items) : of != null ? new List<int> { of[0], of[1] } : byCase.Keys.ToList();
                findings.Add(Line("L9", ln, ln.Qty, cs.Distinct().Count(),
                    Describe(ln.Shares.Select(s => new KeyValuePair<int, decimal>(int.Parse(s.Key, IC), s.Qty)).ToList())));
            }
            // Each finding is stamped with the line's first package, or "0" when it has none.
            foreach (var c in findings) c.Package = ln.Shares.Count > 0 ? ln.Shares[0].Key : "0";
            l.Checks.AddRange(findings);
        }

        /// <summary>A per-line finding: the line's reference and part come first.</summary>
        private static PalCheck Line(string code, PalLine ln, params object[] more) {
            // Every per-line check starts its arguments with the line's reference and part.
            var a = new List<object> { ln.Ref, ln.Part };
            a.AddRange(more);
            return new PalCheck { Code = code, Level = "W", Line = ln, Args = a.ToArray() };
        }
        private static PalCheck L2(PalLine ln, decimal each, decimal total) {
            var p = Line("L2", ln, ln.CaseText, each, total, ln.Qty);
            // Variant "s" marks the case where both readings give the same sum.
            if (each == total) p.Variant = "s";
            return p;
        }
    }
}
