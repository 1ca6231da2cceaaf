/*
 * Finds ISO 6346 container numbers in a free-text cell and sorts every other piece of the cell
 * into "set aside with a reason" or "refused as a container number typed wrong". Scan first turns
 * the text into a plain form, then runs a fixed sequence of patterns over it: cleanly written
 * numbers, carrier B/L prefixes, spaced owner and serial groups, phones, seals, B/L labels, money,
 * weights, and loosely typed owner codes. Every claim blanks its characters in a shared work
 * buffer, so later patterns can neither match nor re-claim them. Whatever is left is then judged
 * word by word through IgnoreWhy, ListWhy and LabelEnd. Split keeps only the found and refused
 * texts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace ValroLor {
    // Splits a container cell into ISO 6346 container numbers, the pieces that are plainly something
    // else (each with its reason), and the leftovers that look like a container number written wrong.
    public static class BoxText {
        /// <summary>
        /// Counts the characters that are digits or one of the listed letters, in either case;
        /// "O12B" gives 4 and "AB12" gives 3, since A is not listed.
        /// </summary>
        private static int DigitLike(string groups) {
            return groups.Count(c => (c >= '0' && c <= '9') || "OoIiLlSsBbZzGg".IndexOf(c) >= 0);
        }

        private static bool IsLetter(char c) { return (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z'); }

        /// <summary>
        /// Needs exactly four characters with U, J or Z last. Each of the first three is a letter
        /// (counted), one of 0 1 2 5 6 8 (passed over uncounted), or another digit (counted).
        /// Example: "MS3U" has two letters and one digit and passes, "M33U" has two digits and
        /// fails, "M00U" passes with one letter, and "100U" fails with none.
        /// </summary>
        internal static bool OwnerLike(string s) {
            if (s == null || s.Length != 4 || "UJZujz".IndexOf(s[3]) < 0) return false;
            int letters = 0, digits = 0;
            for (int i = 0; i < 3; i++) {
                char ch = s[i];
                if (IsLetter(ch)) letters++;
                else if ("012568".IndexOf(ch) >= 0) continue;  // digits that read like letters
                else if (ch >= '0' && ch <= '9') digits++;
                else return false;
            }
            return letters >= 1 && (digits == 0 || (digits == 1 && letters == 2));
        }

        /// <summary>
        /// Looser than OwnerLike: three or four characters, the first three letters or one of 0 1 2
        /// 5 6 8 with at least two letters, and any letter or digit fourth, so "MSK", "M1K" and
        /// "MSKA" pass while "MSK-" fails.
        /// </summary>
        internal static bool OwnerTypedWrong(string s) {
            if (s == null || s.Length < 3 || s.Length > 4) return false;
            int letters = 0;
            for (int i = 0; i < 3; i++) {
                char ch = s[i];
                if (IsLetter(ch)) letters++;
                else if ("012568".IndexOf(ch) < 0) return false;
            }
            return letters >= 2 && (s.Length == 3 || IsLetter(s[3]) || (s[3] >= '0' && s[3] <= '9'));
        }

        /// <summary>
        /// Every character must be a digit or a listed letter; "12O4567" has six digits and one
        /// letter and passes, while a third letter or any other character fails it.
        /// </summary>
        internal static bool SerialLike(string s) {
            if (string.IsNullOrEmpty(s)) return false;
            int digits = 0, looks = 0;
            foreach (char ch in s) {
                if (ch >= '0' && ch <= '9') digits++;
                else if ("OILZSGBoilzsgb".IndexOf(ch) >= 0) looks++;
                else return false;
            }
            return digits >= 4 && looks <= 2;
        }

        /// <summary>
        /// With loose set, any string of 10 to 12 characters with an owner-like head and a
        /// serial-like rest counts. Without it, only the forms that are not four letters followed
        /// by all digits count. "MSKU1234567" is true only when loose, while "MSKU12O4567" is true
        /// either way.
        /// </summary>
        internal static bool ReadsAsBox(string n, bool loose) {
            if (n == null || n.Length < 10 || n.Length > 12 || !OwnerLike(n.Substring(0, 4)) || !SerialLike(n.Substring(4))) return false;
            bool clean = n.Take(4).All(IsLetter) && n.Skip(4).All(c => c >= '0' && c <= '9');
            return loose || !clean;
        }

        /// <summary>
        /// A piece counts when it reads as a box loosely, has a bare box shape, or holds a strict
        /// container number that is not alone at its start: "ABMSKU1234567" counts because the
        /// match sits at index 2.
        /// </summary>
        internal static bool BoxIsh(string n) {
            n = (n ?? "").ToUpperInvariant();
            if (ReadsAsBox(n, true) || BoxShape.IsMatch(n)) return true;
            MatchCollection inside = Inside.Matches(n);
            return inside.Count > 1 || (inside.Count == 1 && inside[0].Index > 0);
        }

        /// <summary>
        /// Four letters, then a rest of five to nine digits with at most two other characters;
        /// "MSKU12345A" qualifies with five digits and one letter.
        /// </summary>
        private static bool BoxSlip(string n) {
            n = (n ?? "").ToUpperInvariant();
            if (n.Length < 9 || n.Length > 13 || !n.Take(4).All(IsLetter)) return false;
            string rest = n.Substring(4);
            int d = Digits(rest);
            return d >= 5 && d <= 9 && rest.Length - d <= 2;
        }

        /// <summary>
        /// An all-digit piece qualifies on length alone (9, 10 or 12). Any other piece must be 13
        /// to 30 long, get the "bl-prefix" basis from Carriers.FromBl and not look like a
        /// container. After the first four characters it needs no letters and at least ten digits,
        /// or two or more letters and at least five digits; exactly one letter, or any non-digit
        /// after the letters, fails.
        /// </summary>
        internal static bool IsBl(string text) {
            string n = Iso6346.Normalize(text);
            if (n.Length == 0) return false;
            if (n.All(c => c >= '0' && c <= '9')) return n.Length == 9 || n.Length == 10 || n.Length == 12;
            if (n.Length < 13 || n.Length > 30 || Carriers.FromBl(n).Basis != "bl-prefix" || BoxIsh(n)) return false;
            string rest = n.Substring(4);
            int letters = rest.TakeWhile(IsLetter).Count();
            string tail = rest.Substring(letters);
            if (tail.Length > 0 && tail.All(c => c >= '0' && c <= '9'))
                return (letters == 0 && tail.Length >= 10) || (letters >= 2 && tail.Length >= 5);
            return false;
        }

        /// <summary>
        /// Unanchored, so a date or time anywhere in the token is enough.
        /// </summary>
        internal static bool IsDateLike(string token) { return DateLike.IsMatch(token ?? ""); }

        /// <summary>
        /// Matches the clean written form, allowing one separator after the owner code, one space
        /// inside the six serial digits and one separator before the last digit, as in "MSKU
        /// 123456-7". Alphanumerics may not touch either end.
        /// </summary>
        internal static readonly Regex Written = new Regex(@"(?<![A-Za-z0-9])[A-Za-z]{3}[UJZujz][ \-/.]?[0-9]{3} ?[0-9]{3}[ \-/.]?[0-9](?![A-Za-z0-9])");
        // A group is three letters or digits and then the category letter, and right after it comes
        // serial-looking characters; the serial's whole width is checked again after the match.
        const string NoDate = @"(?![0-9]{4}-[0-9]{1,2}-[0-9]{1,2}|[0-9]{1,2}[/.][0-9]{1,2}[/.][0-9]{2,4}|[0-9]{1,2}:[0-9]{2})";
        /// <summary>
        /// NoDate stops any serial part from starting with a date or clock time, and the lookahead
        /// forces each part to hold a digit. The closing lookahead stops the match short of a
        /// following "-5" or "/2".
        /// </summary>
        static readonly Regex Grouped = new Regex(@"(?<![A-Za-z0-9])(?<own>[A-Za-z0-9] ?[A-Za-z0-9] ?[A-Za-z0-9] ?[UJZujz])(?<ser>[ \-./]?" + NoDate + @"(?=[A-Za-z]*[0-9])[0-9A-Za-z]{1,9}(?:[ \-./]" + NoDate + @"(?=[A-Za-z]*[0-9])[0-9A-Za-z]{1,9}){0,7})(?![A-Za-z0-9]|[\-/.][0-9])");
        // An owner code of three or four characters typed without its category letter in place.
        static readonly Regex Grouped2 = new Regex(@"(?<![A-Za-z0-9])(?<own>[A-Za-z0-9]{3,4})(?<ser>(?: ?[\-./] ?| )" + NoDate + @"(?=[A-Za-z]*[0-9])[0-9A-Za-z]{1,8}(?:(?: ?[\-./] ?| )" + NoDate + @"(?=[A-Za-z]*[0-9])[0-9A-Za-z]{1,8}){0,7})(?![A-Za-z0-9]|[\-/.][0-9])");
        /// <summary>
        /// A four-letter word followed by one to three space-separated parts of up to 24 characters
        /// each; BlApartTake decides how many of them belong to it.
        /// </summary>
        static readonly Regex BlApart = new Regex(@"(?<![A-Za-z0-9])(?<p>[A-Za-z]{4})(?<g>(?: [A-Za-z0-9]{1,24}){1,3})(?![A-Za-z0-9])");
        /// <summary>
        /// Upper-case and unanchored, so it finds a strict container number anywhere inside a
        /// longer string.
        /// </summary>
        static readonly Regex Inside = new Regex(@"[A-Z]{3}[UJZ][0-9]{7}");
        static readonly Regex BoxShape = new Regex(@"^[A-Z]{4}[0-9A-Z]{7}$|^[A-Z]{3}[UJZ][0-9]{5,6}$");
        static readonly Regex DateLike = new Regex(@"[0-9]{4}-[0-9]{1,2}-[0-9]{1,2}|[0-9]{1,2}[/.][0-9]{1,2}[/.][0-9]{2,4}|[0-9]{1,2}:[0-9]{2}");
        /// <summary>
        /// Year first, with an optional time and zone; the day, month and hour values are
        /// range-checked in IgnoreWhy, not here.
        /// </summary>
        static readonly Regex IsoDate = new Regex(@"^(?<y>[0-9]{4})[-/.](?<m>[0-9]{1,2})[-/.](?<d>[0-9]{1,2})(?:[T ](?<h>[0-9]{1,2}):(?<n>[0-9]{2})(?::[0-9]{2}(?:\.[0-9]+)?)?(?:Z|[+\-][0-9]{2}:?[0-9]{2})?)?$");
        /// <summary>
        /// Two numbers with an optional year; IgnoreWhy accepts either day-month or month-day
        /// order.
        /// </summary>
        static readonly Regex DmyDate = new Regex(@"^(?<a>[0-9]{1,2})[-/.](?<b>[0-9]{1,2})(?:[-/.](?<y>[0-9]{4}|[0-9]{2}))?$");
        const string Months = @"(?:JAN(?:UARY|VIER|V)?|FEB(?:RUARY)?|F[EÉ]V(?:RIER)?|M[AÄ]R(?:CH|S|Z|ZO)?|APR(?:IL)?|AVR(?:IL)?|ABR(?:IL)?|MAY|MAI|MAYO|JUN(?:E|IO)?|JUIN|JUL(?:Y|IO)?|JUIL(?:LET)?|AUG(?:UST)?|AO[UÛ]T|AGO(?:STO)?|SEP(?:T(?:EMBER|EMBRE|IEMBRE)?)?|OCT(?:OBER|OBRE|UBRE)?|OKT(?:OBER)?|NOV(?:EMBER|EMBRE|IEMBRE)?|D[EÉ]C(?:EMBER|EMBRE)?|DEZ(?:EMBER)?|DIC(?:IEMBRE)?|ENE(?:RO)?)";
        /// <summary>
        /// A day before or after a month name or its short form in several languages, with an
        /// optional year, ignoring case.
        /// </summary>
        static readonly Regex MonDate = new Regex(@"^(?:(?<d>[0-9]{1,2})[-./ ]?" + Months + @"\.?(?:[-./ ]?(?<y>[0-9]{4}|[0-9]{2}))?|" + Months + @"\.?[-./ ]?(?<d>[0-9]{1,2})(?:[-./ ,]+(?<y>[0-9]{4}|[0-9]{2}))?)$", RegexOptions.IgnoreCase);
        /// <summary>
        /// Accepts forms such as "14:30", "9PM", "14H30" and "9 AM"; the hour and minute limits are
        /// checked in IgnoreWhy.
        /// </summary>
        static readonly Regex Time = new Regex(@"^(?<h>[0-9]{1,2})(?::(?<n>[0-9]{2})(?::[0-9]{2})?(?: ?[AP]\.?M\.?)?|[H](?<n>[0-9]{2})?| ?[AP]\.?M\.?)$", RegexOptions.IgnoreCase);
        /// <summary>
        /// A container length with an optional foot mark and type code, or a four-character
        /// size-type code such as "22G1", optionally multiplied by a count, as in "2X40HC".
        /// </summary>
        static readonly Regex Size = new Regex(@"^(?:[0-9]{1,3} ?[X×*] ?)?(?:(?:10|20|40|45|48|53)(?:'|’|′|""|''|-?FT\.?|FEET|FOOT|PIEDS?|PIES|FUSS)?-?(?:GP|DC|DV|HC|HQ|HCD|RF|RH|RE|RQ|OT|FR|TK|PL|PF|NOR|SD|STD|DRY|HCRF|RFHC|HCPW|PW|FL|HT|OS|BU|BULK|REEFER|TANK|FLAT)?|[1-4LMNP][0-9][A-Z][0-9])(?: ?[X×*] ?[0-9]{1,3})?$", RegexOptions.IgnoreCase);
        /// <summary>
        /// A bare count with a multiplier sign on one side, such as "3X" or "X3".
        /// </summary>
        static readonly Regex Qty = new Regex(@"^(?:[0-9]{1,3}[X×*]|[X×*][0-9]{1,3})$", RegexOptions.IgnoreCase);
        const string CurCode = "(?:USD|EUR|DZD|DA|CNY|RMB|GBP|CHF|JPY|AED|SAR|TRY|TND|MAD|EGP|CAD|AUD|INR|HKD|SGD|US\\$)";
        // Codes, words and symbols written after an amount.
        const string CurAfter = "(?:USD|EUR|DZD|DA|DINARS?|CNY|RMB|YUAN|GBP|CHF|JPY|AED|SAR|TRY|TND|MAD|EGP|CAD|AUD|INR|HKD|SGD|EUROS?|DOLLARS?|[$€£¥元])";
        /// <summary>
        /// Either thousands groups or a plain run of digits, each with up to three decimals.
        /// </summary>
        const string Num = @"(?:[0-9]{1,3}(?:[,.'’][0-9]{3})+(?:[.,][0-9]{1,3})?|[0-9]+(?:[.,][0-9]{1,3})?)";
        /// <summary>
        /// Also allows a space between thousands groups; the scans over running text use this,
        /// while single tokens, which never contain spaces, use Num.
        /// </summary>
        const string NumSp = @"(?:[0-9]{1,3}(?:[,.'’ ][0-9]{3})+(?:[.,][0-9]{1,3})?|[0-9]+(?:[.,][0-9]{1,3})?)";
        const string WeightUnit = @"(?:KGS?|KILOS?|KILOGRAM(?:ME)?S?|MTS?|TONS?|TONNES?|LBS?|CBM|M3|M³|CU\.? ?M|CUM)\.?";
        const string WeightLabel = @"(?:G\.?W|N\.?W|VGM|TARE|MGW|GROSS|NET|WEIGHT|WT|POIDS|PB|PN|PESO|GEWICHT|MEAS|VOL(?:UME)?)\.?";
        /// <summary>
        /// A weight or volume with an optional label, as in "GW:12,500KGS", or a small number of
        /// tonnes such as "12T".
        /// </summary>
        static readonly Regex WeightTok = new Regex(@"^(?:" + WeightLabel + @"[:=]?)?" + Num + @" ?" + WeightUnit + @"$|^[0-9]{1,3}(?:[.,][0-9]{1,3})? ?T$", RegexOptions.IgnoreCase);
        /// <summary>
        /// The currency comes either before the amount ("USD1,200") or right after it ("1200€").
        /// </summary>
        static readonly Regex MoneyTok = new Regex(@"^(?:" + CurCode + @"|[$€£¥])" + Num + @"$|^" + Num + CurAfter + @"$", RegexOptions.IgnoreCase);
        // A plain number of up to five digits, a percentage, or an ordinal.
        static readonly Regex PureNumber = new Regex(@"^[+\-]?[0-9]{1,5}(?:[.,][0-9]{1,3})?%?$|^[0-9]{1,3}(?:ST|ND|RD|TH|ER|RE|ÈRE|ERE|E|ÈME|EME|TE|TER|[°ºª]|O|A)$", RegexOptions.IgnoreCase);
        /// <summary>
        /// Stripped from both ends of each leftover token before it is judged; the indices still
        /// refer to the plain text.
        /// </summary>
        const string TrimChars = "()[]{}<>\"'«»“”‘’.,:;!?#*|\\/-";
        internal static bool HasDigit(string s) { return (s ?? "").Any(c => c >= '0' && c <= '9'); }
        public static string Plain(string text) { return Plain(text, null); }
        internal static string Plain(string text, List<int> map) {
            StringBuilder sb = new StringBuilder((text ?? "").Length);
            string src = text ?? "";
            for (int i = 0; i < src.Length; i++) {
                char c = src[i];
                char n = c;
                // soft hyphen; Arabic letter mark; the bidirectional isolates; any other format character
                bool invisible = c == '\u00AD' || c == '\u061C' || (c >= '\u2066' && c <= '\u2069')
                    || char.GetUnicodeCategory(c) == UnicodeCategory.Format;
                // Full-width ASCII forms sit exactly 0xFEE0 above their ASCII counterparts, so
                // U+FF11 becomes '1'.
                if (c >= '\uFF01' && c <= '\uFF5E') n = (char)(c - 0xFEE0);
                else if (c == '\u3001') n = ',';
                else if (c == '\u3002') n = '.';
                else if (c > 127) { if (char.GetUnicodeCategory(c) == UnicodeCategory.DecimalDigitNumber) n = (char)('0' + (int)char.GetNumericValue(c)); }
                if (invisible || n == '\t' || n == '\u00A0' || n == '\u2007' || n == '\u202F' || n == '\u3000'
                    || (n >= '\u2000' && n <= '\u200B') || (char.IsControl(n) && n != '\n' && n != '\r')) n = ' ';
                else if (n >= '\u2010' && n <= '\u2015' || n == '\u2212') n = '-';
                // Collapses runs of spaces; a leading space is kept, since the check needs a
                // character already written.
                if (n == ' ' && sb.Length > 0 && sb[sb.Length - 1] == ' ') continue;
                sb.Append(n);
                if (map != null) map.Add(i);
            }
            return sb.ToString();
        }
        static int Digits(string s) { return (s ?? "").Count(c => c >= '0' && c <= '9'); }
        static bool DayMonth(int d, int m) { return d >= 1 && d <= 31 && m >= 1 && m <= 12; }
        /// <summary>
        /// An absent optional year arrives as "" and passes; a two-digit year always passes, and a
        /// four-digit one must lie between 1900 and 2100.
        /// </summary>
        static bool Year(string y) { return y == "" || int.Parse(y, CultureInfo.InvariantCulture) is int yy && (y.Length == 2 || (yy >= 1900 && yy <= 2100)); }
        /// <summary>
        /// A missing group reads as 0, which fails the day and month checks but passes the minute
        /// check when a time has no minutes.
        /// </summary>
        static int Int(Group g) { return g.Success && g.Value != "" ? int.Parse(g.Value, CultureInfo.InvariantCulture) : 0; }

        // Why a piece can be set aside as something other than a container number, or null.
        internal static string IgnoreWhy(string p) {
            // The first check that matches gives the reason, so order matters: "31.12" is reported
            // as a date although PureNumber would also match it.
            if (string.IsNullOrEmpty(p) || !HasDigit(p)) return null;
            Match m = IsoDate.Match(p);
            if (m.Success && Year(m.Groups["y"].Value) && DayMonth(Int(m.Groups["d"]), Int(m.Groups["m"])) && (!m.Groups["h"].Success || (Int(m.Groups["h"]) <= 23 && Int(m.Groups["n"]) <= 59))) return "date";
            m = DmyDate.Match(p);
            if (m.Success && Year(m.Groups["y"].Value) && (DayMonth(Int(m.Groups["a"]), Int(m.Groups["b"])) || DayMonth(Int(m.Groups["b"]), Int(m.Groups["a"])))) return "date";
            m = MonDate.Match(p);
            if (m.Success && Int(m.Groups["d"]) >= 1 && Int(m.Groups["d"]) <= 31 && Year(m.Groups["y"].Value)) return "date";
            m = Time.Match(p);
            if (m.Success && Int(m.Groups["h"]) <= 23 && Int(m.Groups["n"]) <= 59) return "time";
            if (Size.IsMatch(p)) return "size";
            if (Qty.IsMatch(p)) return "quantity";
            if (WeightTok.IsMatch(p)) return "weight";
            if (MoneyTok.IsMatch(p)) return "money";
            if (PureNumber.IsMatch(p)) return "number";
            // With a leading plus, at most 15 digits; without one, 9 to 15.
            if (PhoneTok.IsMatch(p)) { if (p.StartsWith("+") ? (Digits(p) <= 15) : (Digits(p) >= 9 && Digits(p) <= 15)) return "phone"; }
            if (IsBl(p)) return "bl";
            return null;
        }
        // A reference line sometimes joins several values with slashes. The line is set aside only
        // when every part is, and it then carries each part's reason.
        static string ListWhy(string t) {
            // Example: "2024-01-05/14:30" splits into a date and a time and gives
            // "list:date,time", with duplicate reasons dropped.
            if (t.IndexOf('/') < 0) return null;
            string[] parts = t.Split('/');
            List<string> whys = new List<string>();
            foreach (string part in parts) {
                // An empty part from a doubled, leading or trailing slash rejects the whole line.
                if (part == "") return null;
                if (!HasDigit(part)) {
                    // A short word part rides along ("RJI 376955/376956"); a longer one is prose.
                    if (part.Length <= 12 && part.All(char.IsLetter)) continue;
                    return null;
                }
                string why = IgnoreWhy(part);
                // A bare number part does not count as set aside, so "12/34" is not a list.
                if (why == null || why == "number") return null;
                whys.Add(why);
            }
            // A line made only of short words has no reason to carry.
            if (whys.Count == 0) return null;
            return "list:" + string.Join(",", whys.Distinct().ToArray());
        }
        // A seal value has at least four digits and never reads as a container number.
        static bool SealValue(string v) {
            string t = Iso6346.Normalize(v);
            // Length is capped at 20, and the BoxSlip check also rejects near-misses such as four
            // letters followed by mostly digits.
            return Digits(t) >= 4 && t.Length <= 20 && !BoxIsh(t) && !BoxSlip(t);
        }
        static bool BlValue(string v) {
            // Neither the whole reference nor any of its slash or dash parts may read as a container number.
            string t = Iso6346.Normalize(v);
            if (!HasDigit(t) || t.Length < 5 || t.Length > 30 || BoxIsh(t) || BoxSlip(t)) return false;
            // The split runs on the raw value so the slashes and dashes are still present as
            // separators.
            string[] parts = v.Split('/', '-');
            return parts.All(x => { string b = Iso6346.Normalize(x); return !BoxIsh(b) && !BoxSlip(b); });
        }
        // Length of a label or numbering in front of a token, or 0 when there is none.
        static int LabelEnd(string t, bool shown) {
            Match m = Numbering.Match(t); if (m.Success) return m.Length;   // "1." "2)"
            m = LabelNo.Match(t); if (m.Success) return m.Length;           // "No." "N°" "Nr"
            m = LabelColon.Match(t);                                        // "ref:" "Our#"
            if (m.Success) {
                // Only the letters of the matched label are kept. With "MSKU:1234567" they read as
                // an owner code, so nothing is cut.
                string dots = new string(m.Value.Where(c => char.IsLetter(c)).ToArray());
                if (dots.Length == 4 && "UJZujz".IndexOf(dots[3]) >= 0) return 0;           // an owner code, not a label
                // The shown flag is true only when deciding what to cut off a refused token; when
                // looking for a reason behind a label, "BL:" is cut like any other label.
                if (shown && dots.Length == 3 && dots == dots.ToUpperInvariant()) return 0; // three capitals such as "BL:" stay with their value
                return m.Length;
            }
            if (shown) {
                m = LabelBox.Match(t);                                      // "Cntr-" "CONTAINER#"
                if (m.Success) return m.Length;
            }
            return 0;
        }
        // How much of a grouped match reads as owner code plus serial, or 0; the match must contain
        // a space, since an unspaced number is already read as written.
        static int GroupTake(Match m, int lo, bool whole) {
            string ser = m.Groups["ser"].Value;
            int off = m.Groups["ser"].Index - m.Index;
            int take = 0;
            for (int i = 1; i <= ser.Length; i++) {
                if ((i >= ser.Length || !char.IsLetterOrDigit(ser[i])) && char.IsLetterOrDigit(ser[i - 1])) {
                    string head = ser.Substring(0, i);
                    int like = DigitLike(head);
                    if (like >= lo && like <= 8 && Digits(head) >= 4) take = off + i;
                }
            }
            // This fallback, used only by Grouped, takes the whole match without the upper limit
            // of 8 or the four-digit floor.
            if (take == 0 && whole && DigitLike(ser) >= lo) take = m.Length;
            if (take <= 0 || m.Value.Substring(0, take).IndexOf(' ') < 0) return 0;
            return take;
        }
        static readonly Regex BlLabelled = new Regex(@"(?<![A-Za-z0-9])(?:B ?/ ?L|M?B/?L|H\.?B/?L|BOL|BKG|BOOKING(?: ?REF(?:ERENCE)?)?)\.? ?" + NoPre + @" ?[:#.=]? ?(?<v>[A-Za-z0-9][A-Za-z0-9\-/]{4,29})(?![A-Za-z0-9])", RegexOptions.IgnoreCase);
        static int BlApartTake(Match m) {
            // A carrier's B/L prefix written apart from its number: the longest run of parts that
            // still reads as a B/L, stopping at a longer word without digits.
            string p = m.Groups["p"].Value.ToUpperInvariant();
            // The four letters must be a B/L prefix listed by a known carrier.
            if (!Carriers.All.Any(c => c.BlPrefixes.Contains(p))) return 0;
            string rest = m.Groups["g"].Value; int take = 0;
            for (int i = 1; i <= rest.Length; i++) {
                if (i == rest.Length || rest[i] == ' ') {
                    // Picks out the single part that ends at position i.
                    string part = rest.Substring(rest.LastIndexOf(' ', i - 1) + 1, i - rest.LastIndexOf(' ', i - 1) - 1);
                    // A word of five or more letters without digits ends the run, while shorter
                    // ones are still tried.
                    if (!HasDigit(part) && part.Length > 4) break;
                    // The prefix and the parts up to i are joined without spaces, so "ABCD 1234
                    // 567890" tries "ABCD1234" and then "ABCD1234567890", keeping the longest one
                    // IsBl accepts.
                    if (IsBl(p + rest.Substring(0, i))) take = m.Groups["g"].Index - m.Index + i;
                }
            }
            return take;
        }
        /// <summary>
        /// One or more seal values after a seal label in several languages, joined by '/', ',' or
        /// '&amp;'.
        /// </summary>
        static readonly Regex SealLabelled = new Regex(@"(?<![A-Za-z0-9])(?:SEALS?|SCELL[EÉ]S?|PLOMBS?|PLOMBEN?|PRECINTOS?|SELLOS?|封条|铅封|封签)\.? ?" + NoPre + @" ?[:#.=]? ?(?<v>[A-Za-z0-9][A-Za-z0-9\-]{3,19}(?: ?[/,&] ?[A-Za-z0-9][A-Za-z0-9\-]{3,19})*)(?![A-Za-z0-9])", RegexOptions.IgnoreCase);
        static readonly Regex MoneyMulti = new Regex(@"(?<![A-Za-z0-9])(?:" + CurCode + @" ?|[$€£¥] ?)" + NumSp + @"(?![A-Za-z0-9])|(?<![A-Za-z0-9.,])" + NumSp + @" ?" + CurAfter + @"(?![A-Za-z0-9])", RegexOptions.IgnoreCase);
        static readonly Regex WeightMulti = new Regex(@"(?<![A-Za-z0-9.,])(?:" + WeightLabel + @" ?[:=]? ?)?" + NumSp + @" ?" + WeightUnit + @"(?![A-Za-z0-9])", RegexOptions.IgnoreCase);
        /// <summary>
        /// Needs a character after the separator, so a bare "Ref:" is not a label.
        /// </summary>
        static readonly Regex LabelColon = new Regex(@"^[A-Za-zÀ-ɏ][A-Za-zÀ-ɏ.°º]*[:#=]+(?=.)");
        static readonly Regex LabelNo = new Regex(@"^(?:N|No|Nr|n|no|nr)[°º]\.?[:#=]*(?=.)");
        /// <summary>
        /// Requires a letter later on, so a time like "12:30" is not taken as numbering.
        /// </summary>
        static readonly Regex Numbering = new Regex(@"^[0-9]{1,3}[.):](?=.*[A-Za-z])");
        static readonly Regex LabelBox = new Regex(@"^(?:CNTRS?|CTNRS?|CONTAINERS?|CONTENEURS?|CONTENEDOR(?:ES)?|BOX)[/\-#](?=.)", RegexOptions.IgnoreCase);
        // Phone numbers tagged by their label, and phone numbers written with a leading plus.
        const string NoPre = @"(?:N[°º]\.?|NO\.?|NR\.?|NUM(?:BER|[EÉ]RO)?\.?|#)?";
        static readonly Regex PhoneLabelled = new Regex(@"(?<![A-Za-z0-9])(?:T[EÉ]L(?:[EÉ]PHONE|EFONO|ÉFONO|EFON)?|PHONE|MOB(?:ILE)?|CELL|GSM|FAX|PORTABLE|HANDY|电话|手机|传真)\.? ?" + NoPre + @" ?[:.]? ?(?<v>\+? ?\(?[0-9][0-9 ().\-/]{4,24}[0-9])(?![A-Za-z0-9])", RegexOptions.IgnoreCase);
        static readonly Regex PhonePlus = new Regex(@"(?<![A-Za-z0-9+])\+ ?[0-9]{1,3}(?:[ .\-]?\(?[0-9]{1,4}\)?)(?:[ .\-]?[0-9]{2,4}){1,5}(?![A-Za-z0-9])");
        /// <summary>
        /// Anchored forms for single tokens: a leading plus, a 00 international prefix, a zero-led
        /// grouped number, or a zero-led ten-digit number.
        /// </summary>
        static readonly Regex PhoneTok = new Regex(@"^\+[0-9][0-9().\-]{6,20}[0-9]$|^\+[0-9]{1,4}$|^00[1-9][0-9]{7,13}$|^0[0-9]{1,4}(?:[.\-][0-9]{2,4}){2,5}$|^0[5-7][0-9]{8}$");

        /// <summary>
        /// Start and End of each piece index the plain text; callers use map to get back to the
        /// original text.
        /// </summary>
        internal static List<Piece> Scan(string text, List<int> map) {
            string plain = Plain(text, map);
            // Every pass after Written matches against a fresh string built from work. Blanked
            // characters keep the indices aligned with plain and keep earlier claims out of reach.
            char[] work = plain.ToCharArray();
            List<Piece> items = new List<Piece>();
            // Found numbers keep the text from Iso6346.Normalize, while every other piece keeps
            // its trimmed plain text.
            Action<char,int,int,string> claim = (kind,s,e,why) => { items.Add(new Piece{Kind=kind,Start=s,End=e,Text=kind=='F'?Iso6346.Normalize(plain.Substring(s,e-s)):plain.Substring(s,e-s).Trim(),Why=why??""}); for(int k=s;k<e;k++) work[k]=' '; };
            foreach (Match m in Written.Matches(plain)) claim('F', m.Index, m.Index + m.Length, "");
            // Runs before Grouped, so a carrier prefix written apart from its number is blank by
            // the time owner and serial groups are searched.
            foreach (Match m in BlApart.Matches(new string(work))) { int keep = BlApartTake(m); if (keep > 0) claim('I', m.Index, m.Index + keep, "bl"); }
            foreach (Match m in Grouped.Matches(new string(work))) {
                string own = m.Groups["own"].Value, owner = own.Replace(" ", "");
                bool up = owner == owner.ToUpperInvariant();
                // A spaced owner code only counts when it is all capital letters.
                if (OwnerLike(owner) && (own == owner || (up && owner.All(IsLetter)))) {
                    // Upper-case owners need five digit-like serial characters, and any other
                    // owner needs six.
                    int take = GroupTake(m, up ? 5 : 6, true);
                    if (take > 0) claim('R', m.Index, m.Index + take, "");
                }
            }
            // Keeps only labelled values with 6 to 15 digits, while a plus-led number must have 8
            // to 15.
            foreach (Match m in PhoneLabelled.Matches(new string(work))) { int d = Digits(m.Groups["v"].Value); if (d >= 6 && d <= 15) claim('I', m.Index, m.Index + m.Length, "phone"); }
            foreach (Match m in PhonePlus.Matches(new string(work))) { int d = Digits(m.Value); if (d >= 8 && d <= 15) claim('I', m.Index, m.Index + m.Length, "phone"); }
            foreach (Match m in SealLabelled.Matches(new string(work))) {
                Group g = m.Groups["v"];
                int keep = 0;
                // Values are checked in order, and the first one that fails ends the claim. If the
                // first value fails, nothing is claimed.
                foreach (Match v in Regex.Matches(g.Value, @"[A-Za-z0-9][A-Za-z0-9\-]*")) {
                    if (!SealValue(v.Value)) break;
                    keep = g.Index + v.Index + v.Length;
                }
                if (keep > 0) claim('I', m.Index, keep, "seal");
            }
            foreach (Match m in BlLabelled.Matches(new string(work))) {
                if (BlValue(m.Groups["v"].Value)) claim('I', m.Index, m.Index + m.Length, "bl");
            }
            foreach (Match m in MoneyMulti.Matches(new string(work))) claim('I', m.Index, m.Index + m.Length, "money");
            foreach (Match m in WeightMulti.Matches(new string(work))) claim('I', m.Index, m.Index + m.Length, "weight");
            // Runs last among the patterns, so its loose owner codes only see text no earlier pass
            // claimed; here there is no whole-match fallback.
            foreach (Match m in Grouped2.Matches(new string(work))) {
                string owner = m.Groups["own"].Value;
                if (OwnerTypedWrong(owner)) { int take = GroupTake(m, 6, false); if (take > 0) claim('R', m.Index, m.Index + take, ""); }
            }
            // Whatever is still unclaimed, word by word: a token that reads as a date, time, size,
            // quantity, weight, amount, number, phone or B/L is set aside with its reason; any other
            // token with digits is refused. Surrounding quotes, brackets and punctuation are stepped past.
            foreach (Match w in Regex.Matches(new string(work), @"[^\s,;]+")) {
                int a = w.Index, b = w.Index + w.Length;
                while (a < b && TrimChars.IndexOf(plain[a]) >= 0) a++;
                while (b > a && TrimChars.IndexOf(plain[b - 1]) >= 0) b--;
                if (a < b) {
                    string seen = plain.Substring(a, b - a);
                    if (HasDigit(seen)) {
                        string why = IgnoreWhy(seen) ?? ListWhy(seen);
                        // A label is looked for only when the whole token has no reason. Example:
                        // "Ref:12/05/2024" loses "Ref:" and gives "label+date".
                        int lab = why == null ? LabelEnd(seen, false) : 0;
                        if (why == null && lab > 0) {
                            string bare = IgnoreWhy(seen.Substring(lab)) ?? ListWhy(seen.Substring(lab));
                            if (bare != null) why = "label+" + bare;
                        }
                        if (why != null) claim('I', a, b, why);
                        else {
                            int keep = LabelEnd(seen, true);
                            int took = seen.Length;
                            // A cut-off label is claimed on its own only when it holds digits, as
                            // numbering like "1." does.
                            if (keep > 0 && HasDigit(seen.Substring(0, keep))) claim('I', a, a + keep, "number");
                            int num = seen.LastIndexOfAny(new char[] { ':', '/', '(' });
                            if (num > keep && HasDigit(seen.Substring(keep, num - keep))) {
                                string sufWord = seen.Substring(num + 1).TrimEnd(new char[] { ')' });
                                // a date, weight or the like after the last ':', '/' or '(' is set aside on its own
                                string tail = IgnoreWhy(sufWord);
                                // A tail that is only a number, B/L or phone stays with the
                                // refused text; any other reason is split off, for example a date
                                // after the last '/'.
                                if (sufWord != "" && tail != null && tail != "number" && tail != "bl" && tail != "phone") {
                                    claim('I', a + num + 1, a + num + 1 + sufWord.Length, tail);
                                    took = num;
                                }
                            }
                            // The refused span starts after any label and stops before the
                            // separator when a tail was split off.
                            claim('R', a + keep, a + took, "");
                        }
                    }
                }
            }
            // The pieces were added pass by pass, so they are sorted back into text order.
            items.Sort((a,b)=>a.Start.CompareTo(b.Start));
            return items;
        }
        /// <summary>
        /// Set-aside pieces are dropped; the refused list holds trimmed plain text, while the found
        /// list holds normalized numbers.
        /// </summary>
        public static List<string> Split(string text, out List<string> refused) {
            var items = Scan(text, null);
            refused = items.Where(x => x.Kind=='R').Select(x=>x.Text).ToList();
            return items.Where(x => x.Kind=='F').Select(x=>x.Text).ToList();
        }

        /// <summary>
        /// Kind is 'F' for found, 'I' for set aside with Why, and 'R' for refused. Start and End
        /// are a half-open span of the plain text.
        /// </summary>
        internal sealed class Piece {
            public char Kind;
            public int Start;
            public int End;
            public string Text = "";
            public string Why = "";
        }
    }
}
