using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.IO.Compression;
using System.Text.RegularExpressions;

namespace ValroLor
{
    // What the helper reads out, and every refusal it raises.
    public sealed class PalList
    {
        public string Path = "";
        public string Sha256 = "";   // of the bytes that were read
        public string Sheet = "";
        public int HeaderRow;
        public int SheetIndex;   // 0-based
        public Dictionary<string, int> Roles = new Dictionary<string, int>();
        public string Problem = "";
        public bool CartonList;
        public PalBuildInfo Built;
        public Dictionary<string, PalMarks> CtnMarks;
        public string InvoiceNo = "", LcNo = "";
        public Dictionary<int, double> Units = new Dictionary<int, double>();
        public List<PalLine> Lines = new List<PalLine>();
        public List<PalPackage> Packages = new List<PalPackage>();
        public List<PalCheck> Checks = new List<PalCheck>();
        public int DeclCount = -1;
        public double DeclNet = double.NaN, DeclGross = double.NaN, DeclCbm = double.NaN;
        public Dictionary<string, int> DeclKinds = new Dictionary<string, int>();
        public decimal RowQty = -1;
        public double RowNet = double.NaN, RowGross = double.NaN;
        internal int TotalsRow = -1;
        internal readonly HashSet<int> Used = new HashSet<int>();

        public bool Blocked { get { return Checks.Any(c => c.Level == "B"); } }
        public int Found { get { return Packages.Count(p => p.No > 0); } }
        public PalPackage Find(string key) { return Packages.FirstOrDefault(p => p.Key == key); }
        public PalList Copy() { return (PalList)MemberwiseClone(); }
    }

    // Figures read as the sheet wrote them, whichever decimal mark it used.
    public static class PalNum
    {
        /// <summary>
        /// A sign, then digits mixed with '.' and ',', or a bare fraction like ",5". Units and
        /// group gaps are stripped before this test.
        /// </summary>
        private static readonly Regex Shape = new Regex(@"^[+-]?(?:\d[\d.,]*|[.,]\d+)$", RegexOptions.Compiled);
        // A unit after the figure, e.g. "106,24 KGM".
        private static readonly Regex UnitWord = new Regex(@"(?<=\d)\s*(?:[A-Za-z]{1,5}\.?|m³)$", RegexOptions.Compiled);
        // Spaces and apostrophes between digits that group them.
        private static readonly Regex GroupGap = new Regex(@"(?<=\d)[\s\u00A0\u202F\u2009'’](?=\d)", RegexOptions.Compiled);

        internal sealed class Val
        {
            /// <summary>
            /// Read leaves Dec as NaN when it refuses a figure, so NaN means unreadable.
            /// </summary>
            public bool Ok { get { return !double.IsNaN(Dec); } }
            public bool Amb;
            public char Mark;      // the one separator of an ambiguous figure
            public char Evidence;  // the decimal mark this figure's own text proves
            public string Text = "";
            public double Dec = double.NaN, Th = double.NaN;

            public double Get(char decimalMark)
            {
                // An ambiguous figure gives the decimal reading only when its single mark is the
                // chosen decimal mark; otherwise it gives the thousands reading.
                return Amb ? (Mark == decimalMark ? Dec : Th) : Dec;
            }
        }

        // A number cell is already a number: both readings agree.
        internal static Val Number(double d)
        {
            // "R" keeps the exact double, so the text parses back to the same value.
            return new Val { Text = d.ToString("R", CultureInfo.InvariantCulture), Dec = d, Th = d };
        }

        // The figure with '.' as the decimal mark, and in `other` the one with ',' where that differs.
        public static double Parse(string text, out bool ambiguous, out double other)
        {
            var v = Read(text);
            ambiguous = v.Amb;
            var dec = v.Get('.');
            other = v.Amb ? v.Get(',') : dec;
            return dec;
        }

        // Both marks: the last one is the decimal and the other groups. Several of one mark: they
        // group. One mark with exactly three digits after it and one to three before, not starting
        // with 0, can be either, and the figure is returned ambiguous with both readings.
        internal static Val Read(string text)
        {
            var v = new Val { Text = (text ?? "").Trim() };
            string s = GroupGap.Replace(UnitWord.Replace(v.Text, ""), "").Trim();
            if (!Shape.IsMatch(s)) return v;
            bool neg = s[0] == '-';
            if (s[0] == '-' || s[0] == '+') s = s.Substring(1);
            int commas = s.Count(ch => ch == ',');
            int dots = s.Count(ch => ch == '.');
            double val;
            if (commas > 0 && dots > 0)
            {
                int at = Math.Max(s.LastIndexOf(','), s.LastIndexOf('.'));
                char mark = s[at];
                char group = mark == ',' ? '.' : ',';
                // The decimal mark may appear only once, and everything before it must group
                // correctly, so "1.234,5,6" is refused.
                if (s.IndexOf(mark) != at || !Groups(s.Substring(0, at), group)) return v;
                string frac = s.Substring(at + 1);
                if (!frac.All(char.IsDigit)) return v;
                val = D(s.Substring(0, at).Replace(group.ToString(), "") + "." + frac);
                v.Evidence = mark;
            }
            else if (commas + dots == 0)
                val = D(s);
            else
            {
                char sep = commas > 0 ? ',' : '.';
                if (commas + dots >= 2)
                {
                    if (!Groups(s, sep)) return v;
                    val = D(s.Replace(sep.ToString(), ""));
                    // Several of one mark prove they group, so the decimal mark must be the other
                    // one: "1.234.567" is evidence for ','.
                    v.Evidence = sep == ',' ? '.' : ',';
                }
                else
                {
                    int at = s.IndexOf(sep);
                    string whole = s.Substring(0, at), frac = s.Substring(at + 1);
                    // ",5" reads as 0.5, and a trailing mark as in "12," reads as 12 with no
                    // evidence either way.
                    if (whole == "") { val = D("0." + frac); v.Evidence = sep; }
                    else if (frac == "") val = D(whole);
                    else if (frac.Length == 3 && whole.Length <= 3 && whole[0] != '0')
                    {
                        // The sign is put back into both readings here, because this branch
                        // returns before the common negation below.
                        double sign = neg ? -1 : 1;
                        v.Amb = true;
                        v.Mark = sep;
                        v.Dec = sign * D(whole + "." + frac);
                        v.Th = sign * D(whole + frac);
                        return v;
                    }
                    else { val = D(whole + "." + frac); v.Evidence = sep; }
                }
            }
            if (double.IsNaN(val)) return v;
            if (neg) val = -val;
            v.Dec = v.Th = val;
            return v;
        }

        // One to three digits, then groups of exactly three, split at `g`.
        private static bool Groups(string s, char g)
        {
            var parts = s.Split(g);
            if (parts[0].Length < 1 || parts[0].Length > 3 || !parts[0].All(char.IsDigit)) return false;
            for (int i = 1; i < parts.Length; i++)
                if (parts[i].Length != 3 || !parts[i].All(char.IsDigit)) return false;
            return true;
        }

        private static double D(string s)
        {
            double d;
            // Only a decimal point is allowed, so a sign or any other leftover makes the parse
            // fail and gives NaN.
            return double.TryParse(s, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out d) ? d : double.NaN;
        }

        // The decimal mark for a set of figures: the one their unambiguous figures agree on, else
        // the one whose sum comes within 5% of `total`, else `fallback` - with `example` an
        // ambiguous figure that reads as a thousands group under it.
        internal static char Resolve(IList<Val> vals, Func<char, double> sum, double total,
                                     out bool l8, out Val example, char fallback = '.')
        {
            l8 = false;
            example = null;
            var amb = vals.Where(x => x != null && x.Amb).ToList();
            // With nothing ambiguous, the mark chosen does not change any value.
            if (amb.Count == 0) return '.';
            var agreed = vals.Where(x => x != null && x.Ok && !x.Amb && x.Evidence != 0)
                             .Select(x => x.Evidence).Distinct().ToList();
            // Unambiguous figures that prove different marks do not settle it, and the sum is
            // tried next.
            if (agreed.Count == 1) return agreed[0];
            if (sum != null && !double.IsNaN(total) && total > 0)
            {
                double dot = sum('.'), comma = sum(',');
                double eDot = Math.Abs(dot - total), eComma = Math.Abs(comma - total);
                // Take the reading within 5% of the total; a tie goes to '.'. For example,
                // readings of 1,234 + 2,5 against a total of 3.734 give a '.' sum of 3.734, which
                // matches.
                if (Math.Min(eDot, eComma) <= 0.05 * total)
                    return eComma < eDot ? ',' : '.';
            }
            // With no other evidence, example flags an ambiguous figure that reads as a thousands
            // group under the fallback, so the caller can warn about it.
            example = amb.FirstOrDefault(x => x.Mark == (fallback == ',' ? '.' : ',')); l8 = example != null;
            return fallback == ',' ? ',' : '.';
        }
    }
}
