using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ValroLor {

    /// <summary>
    /// What a typed or pasted number is, and what it gets opened on.
    /// </summary>
    public class QuickTrackResult {
        /// <summary>"B" BL, "C" box, "A" air waybill, "X" nothing.</summary>
        public string Kind = "X";
        /// <summary>The normalized number; empty for "X".</summary>
        public string Number = "";
        /// <summary>What the box shows: the number as typed, a box grouped, an
        /// air waybill as 3-8.</summary>
        public string Shown = "";
        public string Carrier = "";
        public bool CheckDigitWrong;
        /// <summary>The check digit the number should have.</summary>
        public int Expected = -1;
        /// <summary>For "B" and "C": which source the carrier came from.
        /// "bl-prefix" / "bl-shape" / "box-verified" / "box-learned" / "".</summary>
        public string Basis = "";
        public string[] Alternatives = new string[0];
        public string Url = "";
        public string Message = "";
        /// <summary>How many separate numbers were found, so the screen
        /// can say the next ones are still there.</summary>
        public int Several;
    }

    public static class QuickTrack {

        /// <summary>
        /// The words written in front of the number.
        /// </summary>
        private static readonly Regex Label = new Regex(
            @"^(?:" +
            @"(?:B\s*/\s*L|M?BL|BOL|AWB|LTA|CONTAINERS?|CONTENEURS?|CONTENEDOR(?:ES)?|CNTRS?|NUM(?:BER|ERO|ÉRO|MER)?|N[°º]|NO|NR)" +
            @"(?:[\s:#.\-]+|(?<=[°º]))" +
            @")+", RegexOptions.IgnoreCase);

        /// <summary>The shape of a container number, or of its owner prefix with a
        /// short serial.</summary>
        private static readonly Regex BoxLike = new Regex(@"^[A-Z]{4}[0-9A-Z]{7}$|^[A-Z]{3}[UJZ][0-9]{5,6}$");

        /// <summary>Three letters and a digit: an owner prefix typed with a digit
        /// in place of its category letter.</summary>
        private static bool DigitCategory(string own) {
            // Only ASCII letters count for the first three characters, and only an ASCII digit for
            // the fourth.
            return own != null && own.Length == 4 && own.Substring(0, 3).All(c => c >= 'A' && c <= 'Z' || c >= 'a' && c <= 'z') && own[3] >= '0' && own[3] <= '9';
        }

        /// <summary>
        /// The lookarounds stop a 3-4-4 digit run from matching inside a longer word; the
        /// separators allowed are one optional hyphen or space after the first 3 digits and after
        /// the next 4, for example "176-1234 5678".
        /// </summary>
        private static readonly Regex Awb = new Regex(@"(?<![A-Za-z0-9])[0-9]{3}(?: ?- ?| )?[0-9]{4}[ \-]?[0-9]{4}(?![A-Za-z0-9])");

        /// <summary>Does the word read as a BL prefix the directory
        /// knows.</summary>
        private static bool BlPrefix(string word) {
            var w = (word ?? "").ToUpperInvariant();
            return w.Length == 4 && Carriers.All.Any(c => c.BlPrefixes.Contains(w));
        }
        private static bool Alnum(string s) { return s.All(c => c >= 'A' && c <= 'Z' || c >= 'a' && c <= 'z' || c >= '0' && c <= '9'); }

        public static QuickTrackResult Resolve(string text) {
            // Labels such as "B/L No:" or "N°" are stripped only from the start, and may repeat.
            var s = Label.Replace(BoxText.Plain((text ?? "").Trim()), "").Trim();

            // Eleven digits: one number, nothing to split.
            var compact0 = Iso6346.Normalize(s);
            // Eleven digits alone are handled whole, so an air waybill typed with spaces is not
            // split into pieces.
            if (compact0.Length == 11 && compact0.All(char.IsDigit)) return One(s);

            // Several numbers: written boxes and air waybills first, then the
            // remaining words, joining a BL prefix or a box owner with the parts
            // that follow it.  The first number found is the one resolved.
            var parts = new List<KeyValuePair<int, string>>();
            // Matched spans are blanked in a copy so later passes cannot match the same characters
            // twice, while indexes stay aligned with s.
            var work = s.ToCharArray();
            var apart = new HashSet<int>();
            Action<Match, string> add = (m, number) => {
                parts.Add(new KeyValuePair<int, string>(m.Index, number));
                for (int i = m.Index; i < m.Index + m.Length; i++) work[i] = ' ';
            };
            foreach (Match m in BoxText.Written.Matches(s)) add(m, Iso6346.Normalize(m.Value));
            foreach (Match m in Awb.Matches(new string(work))) add(m, Iso6346.Normalize(m.Value));
            var toks = System.Text.RegularExpressions.Regex.Matches(new string(work), @"[^\s,;]+")
                .Cast<Match>().ToList();
            for (int i = 0; i < toks.Count; i++) {
                var w = toks[i].Value;
                if (BlPrefix(w)) {
                    var join = w;
                    int k = i;
                    // Pieces after a known BL prefix are glued on while they follow with only
                    // spaces between, are alphanumeric, and either hold a digit or are at most 4
                    // long; the join stops at 24 characters or after a piece of 8 or more.
                    while (k + 1 < toks.Count && join.Length < 24) {
                        var a = toks[k];
                        var b = toks[k + 1];
                        var gap = s.Substring(a.Index + a.Length, b.Index - a.Index - a.Length).Trim(' ');
                        if (gap != "" || !Alnum(b.Value) || !(BoxText.HasDigit(b.Value) || b.Value.Length <= 4)) break;
                        join += b.Value;
                        k++;
                        if (b.Value.Length >= 8) break;
                    }
                    // The join is kept only if it took at least one more piece, reaches 8
                    // characters and holds a digit.
                    if (k > i && join.Length >= 8 && BoxText.HasDigit(join)) {
                        parts.Add(new KeyValuePair<int, string>(toks[i].Index, join));
                        i = k;
                        continue;
                    }
                }
                var own = Iso6346.Normalize(w);
                // Three letters followed by a piece starting with U, J or Z make a box owner split
                // after its third letter, unless the four letters together are a known BL prefix.
                bool threeLetters = own.Length == 3
                    && own.All(c => c >= 'A' && c <= 'Z')
                    && i + 1 < toks.Count
                    && s.Substring(toks[i].Index + toks[i].Length, toks[i + 1].Index - toks[i].Index - toks[i].Length).Trim(' ') == ""
                    && toks[i + 1].Value.Length > 1
                    && "UJZujz".IndexOf(toks[i + 1].Value[0]) >= 0
                    && Alnum(toks[i + 1].Value)
                    && BoxText.HasDigit(toks[i + 1].Value)
                    && !BlPrefix(own + char.ToUpperInvariant(toks[i + 1].Value[0]));
                if (threeLetters
                    || own.Length == 4
                    && (BoxText.OwnerLike(own) || DigitCategory(own) || BoxText.OwnerTypedWrong(own))
                    && !BlPrefix(own)) {
                    var join = w;
                    int k = i;
                    // Box pieces are joined with spaces until the normalized length reaches 11.
                    while (k + 1 < toks.Count && Iso6346.Normalize(join).Length < 11) {
                        var a = toks[k];
                        var b = toks[k + 1];
                        var gap = s.Substring(a.Index + a.Length, b.Index - a.Index - a.Length).Trim(' ');
                        if (gap != "" || !Alnum(b.Value) || !BoxText.HasDigit(b.Value)) break;
                        join += " " + b.Value;
                        k++;
                    }
                    var tn = Iso6346.Normalize(join).Length;
                    // A joined box is accepted at 10 to 12 characters; it is recorded in apart so
                    // One treats it as split-typed.
                    if (k > i && tn >= 10 && tn <= 12) {
                        parts.Add(new KeyValuePair<int, string>(toks[i].Index, join));
                        apart.Add(toks[i].Index);
                        i = k;
                        continue;
                    }
                }
                var n = Iso6346.Normalize(w);
                // Any other word of 8 or more characters with a digit is a candidate, unless it
                // reads as a date.
                if (n.Length >= 8 && BoxText.HasDigit(n) && !BoxText.IsDateLike(w)) parts.Add(new KeyValuePair<int, string>(toks[i].Index, w));
            }
            if (parts.Count == 0) return One(s);
            // Parts come from three passes, so they are sorted by position to make the first in
            // the text the one resolved.
            parts.Sort((x, y) => x.Key.CompareTo(y.Key));
            var first = One(parts[0].Value, apart.Contains(parts[0].Key));
            first.Several = parts.Count;
            return first;
        }

        private static QuickTrackResult One(string text, bool apart = false) {
            var r = new QuickTrackResult();
            var shown = (text ?? "").Trim();
            var compact = Iso6346.Normalize(shown);
            r.Shown = shown;
            if (compact == "") { r.Message = "tkNoNumber"; return r; }

            // Eleven digits and no letter: an air waybill, which gets no link.
            if (compact.Length == 11 && compact.All(char.IsDigit) && !shown.Any(char.IsLetter)) {
                r.Kind = "A";
                r.Number = r.Shown = compact.Substring(0, 3) + "-" + compact.Substring(3);
                r.Message = "tkAirNoLink";
                return r;
            }

            string want;
            int got;
            var verdict = Iso6346.Validate(compact, out want, out got);
            // Any verdict other than Pass makes the number a box; Validate is relied on to return
            // Pass for numbers that do not read as boxes.
            if (verdict != Iso6346.BadShape) {
                r.Kind = "C";
                r.Number = want;
                r.Shown = Iso6346.Pretty(want);
                // Expected is set from got only when the check digit alone is wrong.
                if (verdict == Iso6346.BadCheck) { r.CheckDigitWrong = true; r.Expected = got; }
                Fill(r, Carriers.Guess("", new[] { want }), true);
                return r;
            }

            var g = Carriers.FromBl(compact);
            // A known BL prefix wins before any box-shape test.
            if (g.Basis == "bl-prefix") { r.Kind = "B"; r.Number = r.Shown = compact; Fill(r, g, false); return r; }

            // A box number that is not well formed is not taken for a BL.
            bool Box(string n) { string want2; int got2; return Iso6346.Validate(n, out want2, out got2) != Iso6346.BadShape || BoxText.ReadsAsBox(n, true); }
            // A 22-character run is read as two boxes back to back when both halves read as boxes.
            bool looksLikeBox = apart && compact.Length >= 10 && compact.Length <= 12 && DigitCategory(compact.Substring(0, 4)) && BoxText.SerialLike(compact.Substring(4))
                || compact.Length == 22 && Box(compact.Substring(0, 11)) && Box(compact.Substring(11));
            // Box-shaped input that did not validate is refused, not opened as a BL.
            if (BoxLike.IsMatch(compact) || BoxText.ReadsAsBox(compact, apart) || looksLikeBox) {
                r.Message = "tkBoxBadShape";
                return r;
            }

            // A BL needs a digit and 6 to 30 characters.
            if (compact.Any(char.IsDigit) && compact.Length >= 6 && compact.Length <= 30) {
                r.Kind = "B";
                r.Number = r.Shown = compact;
                Fill(r, g, false);
                return r;
            }

            r.Message = "tkQuickWhat";
            return r;
        }

        private static void Fill(QuickTrackResult r, CarrierGuess g, bool isContainer) {
            r.Carrier = g.Code ?? "";
            // With no carrier, Basis and Alternatives are cleared so the screen shows no reason.
            r.Basis = r.Carrier == "" ? "" : g.Basis;
            r.Alternatives = r.Carrier == "" ? new string[0] : g.Alternatives;
            var c = Carriers.Find(r.Carrier);
            r.Url = Carriers.TrackLink(c, r.Number, isContainer);
            // No carrier means the track-trace link; a carrier without a tracking page gets
            // "tkNoPage".
            r.Message = c == null ? "tkQuickOpenTT" : (r.Url == "" ? "tkNoPage" : "tkQuickOpen");
        }

    }
}
