/*
 * Reads the bill-of-lading files of a dossier and builds the wording of a loading report.
 * PalBl.Read takes each file of type "bl", newest first, and reads its text. Match then decides
 * whether the paper speaks of the packing list, and Sizes counts the container sizes it quotes;
 * the first "bl" tracking number is also kept. PalReport turns each plan of a PalOutcome into
 * lines of fill percentages, the limiting factor, C/G and floor verdicts, leftovers and journal
 * decisions, all worded through PalText in the language asked for. PalContext holds what one load
 * carries between these steps.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Globalization;
using System.IO;
using System.Collections.Generic;

using System.Drawing;
using System.Linq;

namespace ValroLor
{
    /// <summary>
    /// What one bill file yields. Its fields start as empty strings or an empty list, so a bill
    /// whose reading throws still carries no nulls in them.
    /// </summary>
    public sealed class PalBlInfo
    {
        public DossierFile File;
        public string Label
        {
            get
            {
                // File must be set before Label is read; Read always sets it when it creates the
                // object.
                return File.Name + " (" + File.Added + ")";
            }
        }
        public string Text = "";
        public string Problem = "";
        public string Why = "";
        public string WhyText = "";
        /// <summary>
        /// Pairs of box code, as PalBoxes.Find returns it, and number of boxes, in the order each
        /// code was first seen.
        /// </summary>
        public List<KeyValuePair<string, int>> Sizes = new List<KeyValuePair<string, int>>();
        /// <summary>
        /// Text of the first 45-foot size seen, with whitespace collapsed; 45-foot boxes never
        /// enter Sizes.
        /// </summary>
        public string Size45 = "";
        public string Number = "";
    }

    public static class PalBl
    {
        private const RegexOptions RO = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
        /// <summary>
        /// A length of 20, 40 or 45, an optional straight or curly foot mark, then a type word, so
        /// "40' HC", "20GP" and "45 HIGH CUBE" all match.
        /// </summary>
        private const string Size = @"(?:20|40|45)\s*['’]?\s*(?:GP|DV|DC|STD|ST|HC|HQ|HIGH\s*CUBE)";
        /// <summary>
        /// One or two digits, an x or ×, then a size. The lookbehind keeps it from taking the tail
        /// of a longer number, so "2 X 20' STD" gives n=2, while "123X40HC" gives no match at all.
        /// </summary>
        private static readonly Regex CountSize = new Regex(
            @"(?<![0-9])(?<n>[0-9]{1,2})\s*[xX×]\s*(?<s>" + Size + ")(?![A-Z])",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        // a bare size means one, but not inside a container number next to it
        private static readonly Regex SizeWord = new Regex(
            @"(?<![0-9A-Z])(?<s>" + Size + @"|22G1|42G1|45G1|L5G1)(?![A-Z0-9])",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// A container number: three letters, a U, J or Z, six digits and a check digit, with an
        /// optional space or dash before it, as in "ABCU 123456-7". It is case-sensitive, which is
        /// why callers upper-case the text first.
        /// </summary>
        private static readonly Regex BoxNo = new Regex(
            @"(?<![A-Z])[A-Z]{3}[UJZ]\s?[0-9]{6}\s?-?\s?[0-9](?![0-9])",
            RegexOptions.CultureInvariant);
        // a count has to stand by a unit of packing, not by a size or a date
        private static readonly Regex CountRx = new Regex(
            @"(?<![0-9.,])(?<n>[0-9]{1,4})\s*(?:\(\s*[A-Z\- ]+\)\s*)?(?:packages?|pkgs?|wooden\s+cases?|cases?|pallets?|crates?|cartons?|ctns?|colis|件|箱)(?![A-Z])",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// Either a number grouped in thousands by comma, dot, space, no-break space or apostrophe
        /// with an optional decimal tail, or plain digits with optional decimals, followed by KG or
        /// KGS. "12,345.60 KGS" gives v="12,345.60" and "1 234 KG" gives v="1 234".
        /// </summary>
        private static readonly Regex KgRx = new Regex(
            @"(?<![0-9.,])(?<v>[0-9]{1,3}(?:[,.\s\u00A0'][0-9]{3})+(?:[.,][0-9]+)?|[0-9]+(?:[.,][0-9]+)?)\s*KGS?(?![A-Z])",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
 
        /// <summary>
        /// Folds full-width forms to ASCII by subtracting 0xFEE0 (U+FF13 '３' becomes '3'), the
        /// ideographic space to a space, and other Unicode decimal digits to 0–9. Each change is
        /// one character for one, so the length and every index stay as they were. The builder is
        /// made only at the first change; null comes back as "".
        /// </summary>
        internal static string Ascii(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text ?? "";
            }
            StringBuilder sb = null;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                char to = c;
                if (c >= '\uFF01' && c <= '\uFF5E')
                {
                    to = (char)(c - 0xfee0);
                }
                else if (c == '\u3000')
                {
                    to = ' ';
                }
                else if (c > 0x7f && char.IsDigit(c))
                {
                    double v = char.GetNumericValue(c);
                    // Only digit values 0 to 9 are mapped; a character outside that range is left
                    // as it is.
                    if (v >= 0 && v <= 9)
                    {
                        to = (char)('0' + (int)v);
                    }
                }
                if (to != c)
                {
                    if (sb == null)
                    {
                        sb = new StringBuilder(text);
                    }
                    sb[i] = to;
                }
            }
            return sb == null ? text : sb.ToString();
        }

        /// <summary>
        /// Accepts digits only, with no sign, spaces or separators. Empty or overflowing input
        /// gives -1, which the callers treat as no count.
        /// </summary>
        private static int Int(string s)
        {
            int v;
            return int.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out v) ? v : -1;
        }

        // Every box the paper quotes. The declaration is the count, so a
        // "2 x 20' STD + 1 x 40' HC" bill must not turn into one box. Where no
        // count is written, each size word stands for one box.
        public static List<KeyValuePair<string, int>> Sizes(string text, out string size45)
        {
            size45 = "";
            string s45 = "";
            var res = new List<KeyValuePair<string, int>>();
            if (string.IsNullOrEmpty(text))
            {
                return res;
            }
            // Upper-casing lets the case-sensitive BoxNo and the [A-Z] lookarounds work; the cut
            // at 300000 characters bounds the regex work on huge texts.
            string t = Ascii(text).ToUpperInvariant();
            if (t.Length > 300000)
            {
                t = t.Substring(0, 300000);
            }
            var counts = new Dictionary<string, int>();
            var order = new List<string>();
            // A 45-foot size is never counted; only its first text is kept. Other sizes are mapped
            // to a box code, and an unknown size is dropped. Counts add up per code, so "2 X 40HC"
            // and later "1 X 40HC" give 3, and order keeps each code's first appearance.
            Action<string, int> add = (s, n) =>
            {
                if (PalBoxes.Is45(s))
                {
                    if (s45 == "")
                    {
                        s45 = Regex.Replace(s, @"\s+", " ").Trim();
                    }
                    return;
                }
                PalBox b = PalBoxes.Find(s);
                if (b == null)
                {
                    return;
                }
                int cur;
                counts.TryGetValue(b.Code, out cur);
                counts[b.Code] = cur + n;
                if (!order.Contains(b.Code))
                {
                    order.Add(b.Code);
                }
            };
            // only a count written by the paper is trusted far enough to split by;
            // "2 x 20' + 1 x 40'" is two boxes and must not collapse into one
            foreach (Match m in CountSize.Matches(t))
            {
                // A count of zero, or one that fails to parse, adds nothing.
                int n = Int(m.Groups["n"].Value);
                if (n > 0)
                {
                    add(m.Groups["s"].Value, n);
                }
            }
            // the box number repeats the size, the name of the consignee is full
            // of "LOGISTICS", and a size sometimes turns up again a few lines
            // below as a volume conversion would, so singles are counted once
            // each, and only when no count was written at all
            if (order.Count == 0 && s45 == "")
            {
                // Box numbers are compared with spaces and dashes stripped, so "ABCU 123456-7" and
                // "ABCU1234567" count as one box.
                var seen = new HashSet<string>();
                foreach (Match m in BoxNo.Matches(t))
                {
                    if (!seen.Add(Regex.Replace(m.Value, @"[\s\-]", "")))
                    {
                        continue;
                    }
                    // The window reaches 30 characters either side of the box number. For a match
                    // at index 100 of length 11, the window is 70 to 141, clipped to the text.
                    int from = Math.Max(0, m.Index - 30);
                    int to = Math.Min(t.Length, m.Index + m.Length + 30);
                    // The size word whose start lies nearest the start of the box number wins. Its
                    // index is relative to the substring, which is why from is added back.
                    Match hit = SizeWord.Matches(t.Substring(from, to - from)).Cast<Match>()
                        .OrderBy(w => Math.Abs(from + w.Index - m.Index)).FirstOrDefault();
                    if (hit != null)
                    {
                        add(hit.Groups["s"].Value, 1);
                    }
                }
            }
            // The last pass counts each size code once, however often it is written: the first
            // "40HC" is added, and any later one finds its code in counts and is skipped. A
            // 45-foot word still goes through add, which keeps only the first.
            if (order.Count == 0 && s45 == "")
            {
                foreach (Match m in SizeWord.Matches(t))
                {
                    PalBox code = PalBoxes.Find(m.Groups["s"].Value);
                    if (PalBoxes.Is45(m.Groups["s"].Value) || (code != null && !counts.ContainsKey(code.Code)))
                    {
                        add(m.Groups["s"].Value, 1);
                    }
                }
            }
            // The output follows first-seen order; size45 is set only here, so empty text leaves
            // it "".
            foreach (var code in order)
            {
                res.Add(new KeyValuePair<string, int>(code, counts[code]));
            }
            size45 = s45;
            return res;
        }

        // Does this paper speak of this list of goods? The numbers the paper
        // quotes are read first; failing those, the count of cases together
        // with the gross weight.
        public static string Match(string text, PalList l, out string arg)
        {
            // Returns "id" when a quoted number matches, "tot" when the package count and the
            // weight both match, and "" otherwise. arg carries the wording of the reason.
            arg = "";
            if (string.IsNullOrEmpty(text) || l == null)
            {
                return "";
            }
            string t = Ascii(text).ToUpperInvariant();
            string flat = Regex.Replace(t, @"\s+", "");
            // The LC number is tried before the invoice number. A candidate needs at least 6
            // characters and is looked for with all whitespace removed on both sides, so a number
            // broken over a space or a line still matches.
            foreach (string need in new[] { l.LcNo, l.InvoiceNo })
            {
                if (!string.IsNullOrEmpty(need) && need.Length >= 6
                    && flat.Contains(Regex.Replace(need.ToUpperInvariant(), @"\s+", "")))
                {
                    arg = L.F("palBlWhyId", need);
                    return "id";
                }
            }
            // The declared count comes first, then l.Found. The weight is the declared gross
            // unless it is NaN, otherwise the sum over numbered packages whose weight is known.
            int count = l.DeclCount > 0 ? l.DeclCount : l.Found;
            double kg = !double.IsNaN(l.DeclGross) ? l.DeclGross : l.Packages.Where(p => p.No > 0 && !double.IsNaN(p.Kg)).Sum(p => p.Kg);
            // Without a positive count and a positive weight, the second test is not tried.
            if (count <= 0 || kg <= 0)
            {
                return "";
            }
            // Some count beside a packing word must equal the count exactly; "14 PALLETS" matches
            // a count of 14 and nothing else.
            bool onCount = CountRx.Matches(t).Cast<Match>().Any(m => Int(m.Groups["n"].Value) == count);
            if (!onCount)
            {
                return "";
            }
            foreach (Match m in KgRx.Matches(t))
            {
                // No-break spaces become plain spaces before reading, and both readings that
                // PalNum.Read gives, Dec and Th, are tried.
                PalNum.Val v = PalNum.Read(m.Groups["v"].Value.Replace('\u00A0', ' '));
                if (!v.Ok)
                {
                    continue;
                }
                foreach (double w in new[] { v.Dec, v.Th })
                {
                    double d = w;
                    // The tolerance is 0.5 % of the expected weight: for 10,000 kg, anything from
                    // 9,950 to 10,050 matches.
                    if (Math.Abs(d - kg) <= 0.005 * kg)
                    {
                        arg = L.F("palBlWhyTot", count, PalText.Num(L.Codes[L.Cur], kg));
                        return "tot";
                    }
                }
            }
            return "";
        }

        public static List<PalBlInfo> Read(string dir, IEnumerable<DossierFile> files, PalList l)
        {
            var res = new List<PalBlInfo>();
            // Bills are ordered newest first by comparing Added as an ordinal string.
            foreach (DossierFile f in files.Where(x => x.Type == "bl").OrderByDescending(x => x.Added, StringComparer.Ordinal))
            {
                var b = new PalBlInfo { File = f };
                // If any step throws, Text and Problem keep what was read so far, the derived
                // fields are cleared, and the bill is still listed.
                try
                {
                    string problem;
                    b.Text = Dossiers.ReadText(Path.Combine(dir, f.Name), out problem) ?? "";
                    b.Problem = problem ?? "";
                    string arg;
                    b.Why = Match(b.Text, l, out arg);
                    b.WhyText = arg;
                    string s45;
                    b.Sizes = Sizes(b.Text, out s45);
                    b.Size45 = s45;
                    // The number is taken from the ASCII-folded text, using the first number of
                    // kind "bl" found.
                    Dossiers.TrackNumber n = Dossiers.Numbers(Ascii(b.Text)).FirstOrDefault(x => x.Kind == "bl");
                    if (n != null)
                    {
                        b.Number = n.Number;
                    }
                }
                catch (Exception)
                {
                    b.Why = b.WhyText = b.Number = b.Size45 = "";
                    b.Sizes = new List<KeyValuePair<string, int>>();
                }
                res.Add(b);
            }
            return res;
        }
    }

    // What the report says, in the language asked for. Every figure and
    // every approval comes off the same values the planner worked on.
    public static class PalReport
    {
        private static string N(string lang, double v, string f)
        {
            return PalText.N(lang, v, f);
        }

        /// <summary>
        /// Footprint of the pieces standing on the floor (Z == 0) over the box floor. Two 1200×800
        /// pieces in a 5900×2350 box give 1,920,000 / 13,865,000 ≈ 13.8 %. A box with no floor area
        /// gives 0.
        /// </summary>
        public static double FloorPct(PalPlan p)
        {
            if (p.Box.L * p.Box.W <= 0)
            {
                return 0;
            }
            double a = 0;
            foreach (PalPlaced q in p.P.Where(q => q.Z == 0))
            {
                a += (double)q.Dx * q.Dy;
            }
            return 100 * a / ((double)p.Box.L * p.Box.W);
        }

        /// <summary>
        /// Sum of piece volumes over box volume, as a percentage.
        /// </summary>
        public static double VolPct(PalPlan p)
        {
            double a = 0;
            foreach (PalPlaced q in p.P)
            {
                a += (double)q.Dx * q.Dy * q.Dz;
            }
            return 100 * a / ((double)p.Box.L * p.Box.W * p.Box.H);
        }

        public static double WeightPct(PalPlan p)
        {
            // A payload of zero or less gives 0 rather than dividing by it.
            return p.Box.Payload <= 0 ? 0 : 100 * p.Kg / p.Box.Payload;
        }

        // what stood between what was loaded and what was left, for the first
        // piece left over; the code comes back as the tail of a palLim_ key
        public static string Limit(PalPlan p)
        {
            // The first leftover by Ord decides. The reasons "door" and "height" pass through,
            // "payload" becomes "weight", and any other or missing reason becomes "floor".
            PalUnit o = p.Left.OrderBy(u => u.Ord).FirstOrDefault();
            if (o != null)
            {
                string why;
                p.Why.TryGetValue(o, out why);
                if (why == "door")
                {
                    return "door";
                }
                else if (why == "height")
                {
                    return "height";
                }
                else if (why == "payload")
                {
                    return "weight";
                }
                else
                {
                    return "floor";
                }
            }
            // With nothing left over, the meters are compared. With weight 60, volume 50 and floor
            // 80, the weight and volume tests fail and the result is "floor"; when all three are
            // at 100, it is "weight".
            double floor = FloorPct(p), wt = WeightPct(p), vol = VolPct(p);
            // a full box shows 100 % on more than one meter; it is the weight
            // that stops the load, then the volume, then as a last word the floor
            if (wt >= floor && wt >= vol)
            {
                return "weight";
            }
            return vol > floor ? "volume" : "floor";
        }

        public static string CogVerdict(string lang, PalPlan p, PalSettings st, string moment)
        {
            // Same verdict with no acceptance to fall back on, so an offset beyond CogLen is
            // always theory or non-conformity.
            return CogVerdict(lang, p, st, moment, null);
        }

        public static string CogVerdict(string lang, PalPlan p, PalSettings st, string moment, PalAccUsed acc)
        {
            // The lengthwise C/G offset as a percentage of box length; an offset of 295 either way
            // in a 5900 box gives 5 %.
            double pct = Math.Abs(p.CogOff) / p.Box.L * 100;
            if (pct <= st.CogLen + 1e-9)
            {
                return PalText.In(lang, "palOk");
            }
            // Acceptance applies only outside moment "b". The offset must also lie within
            // CogLenMax, and in cm (offset / 10) within the accepted acc.CogCm, with 0.05 allowed
            // for rounding.
            if (moment != "b" && acc != null && acc.Cog != null && pct <= st.CogLenMax + 1e-9
                && Math.Abs(p.CogOff) / 10.0 <= acc.CogCm + 0.05 + 1e-9)
            {
                return By(lang, "palAccepted", acc.Cog);
            }
            return PalText.In(lang, moment == "b" ? "palTheory" : "palNonConf");
        }

        public static bool CogBeyondMax(PalPlan p, PalSettings st)
        {
            // Uses the same percentage as CogVerdict, but against the hard maximum; Text adds a
            // refusal when it is true.
            return Math.Abs(p.CogOff) / p.Box.L * 100 > st.CogLenMax + 1e-9;
        }

        public static string FloorVerdict(string lang, PalPlan p, string moment)
        {
            return FloorVerdict(lang, p, moment, null);
        }

        public static string FloorVerdict(string lang, PalPlan p, string moment, PalAccUsed acc)
        {
            // The base limit is used when it is set, else FloorLimit. Up to 95 % of it is ok and
            // up to 100 % is near; with a base of 3000 and a worst metre of 2900, r ≈ 0.967 gives
            // "near".
            double lim = p.FloorBase > 0 ? p.FloorBase : p.FloorLimit;
            double r = lim <= 0 ? 0 : p.MaxPerM / lim;
            if (r <= 0.95 + 1e-9)
            {
                return PalText.In(lang, "palOk");
            }
            if (r <= 1.0 + 1e-9)
            {
                return PalText.In(lang, "palNear");
            }
            // Acceptance needs a raised FloorLimit above the base, and a worst metre within both
            // that limit and the accepted acc.FloorKg.
            if (moment != "b" && acc != null && acc.Floor != null
                && p.FloorLimit > lim + 1e-6 && p.MaxPerM <= Math.Min(p.FloorLimit, acc.FloorKg) + 1e-6)
            {
                return By(lang, "palAccepted", acc.Floor);
            }
            return PalText.In(lang, moment == "b" ? "palTheory" : "palNonConf");
        }

        // who said so and when, on every line that leans on a rule the standard
        // does not have; and when the theory, there is nothing to lean on
        public static string By(string lang, string key, PalJournalRow r)
        {
            // A time longer than 16 characters is shortened to its first 16.
            string t = r.Time ?? "";
            if (t.Length > 16)
            {
                t = t.Substring(0, 16);
            }
            return PalText.F(lang, key, r.User, t);
        }

        public static string RelaxNote(string lang, PalAccUsed acc, string key, string moment)
        {
            PalJournalRow row = null;
            if (acc != null)
            {
                // When acc is given, its own moment overrides the one passed in.
                moment = acc.Moment;
            }
            // An accepted relaxation names who accepted it; otherwise, outside "b", the hypothesis
            // note is wrapped in the on-pallet wording.
            if (moment != "b" && acc != null && acc.Relax.TryGetValue(key, out row))
            {
                return PalText.F(lang, "palP_OnPal", By(lang, "palAccepted", row));
            }
            if (moment == "b")
            {
                return PalText.In(lang, "palP_Hyp");
            }
            return PalText.F(lang, "palP_OnPal", PalText.In(lang, "palP_Hyp"));
        }

        // what the appendix keeps of who ruled on what: what the officer himself
        // let into the plan, and what he typed for homes the planner could not
        // find, so the paper says it and so the figures behind it can be redone
        public static List<string> Decisions(string lang, PalAccUsed acc, IEnumerable<PalJournalRow> apart)
        {
            var res = new List<string>();
            if (acc != null)
            {
                // Relaxations come in ordinal order of their time. At moment "b" each is shown as
                // a hypothesis with a note to check it, with no name attached.
                foreach (KeyValuePair<string, PalJournalRow> kv in acc.Relax.OrderBy(k => k.Value.Time, StringComparer.Ordinal))
                {
                    if (acc.Moment == "b")
                    {
                        res.Add(PalText.F(lang, "palAccRelax", kv.Key) + " - " + PalText.In(lang, "palP_Hyp") + ". "
                            + PalText.F(lang, "palHypCheck", kv.Key));
                    }
                    else
                    {
                        res.Add(PalText.F(lang, "palAccRelax", kv.Key) + " - " + By(lang, "palAccepted", kv.Value) + ".");
                    }
                }
                // C/G and floor acceptances are listed only outside moment "b".
                if (acc.Moment != "b" && acc.Cog != null)
                {
                    res.Add(PalText.F(lang, "palAccCog", acc.CogLen, acc.CogLenMax) + " - " + By(lang, "palAccepted", acc.Cog) + ".");
                }
                if (acc.Moment != "b" && acc.Floor != null)
                {
                    res.Add(PalText.F(lang, "palAccFloor", PalText.N(lang, acc.FloorKg, "#,##0")) + " - " + By(lang, "palAccepted", acc.Floor) + ".");
                }
            }
            if (apart != null)
            {
                // Homes typed by the user are listed whatever the moment.
                foreach (PalJournalRow r in apart)
                {
                    res.Add(PalText.F(lang, "palAccApart", r.Key) + " - " + By(lang, "palTyped", r) + ".");
                }
            }
            return res;
        }

       public static string Secure(string lang, PalSecure s)
        {
            // The message key is "palP_" followed by the securing code, with its arguments passed
            // on as they stand.
            return PalText.F(lang, "palP_" + s.Code, s.Args);
        }

        public static string Place(string lang, PalPlan plan, PalPlaced p)
        {
            var bits = new List<string>();
            // A wall is every piece sharing this WallNo; its span runs from the smallest X to the
            // largest X1, at least 1.
            List<PalPlaced> col = plan.P.Where(q => q.WallNo == p.WallNo).ToList();
            int from = col.Min(q => q.X), to = col.Max(q => q.X1);
            int len = Math.Max(1, to - from);
            // Front, middle or door is named only for a piece shorter than 75 % of the wall span.
            // On a wall from 0 to 2400, a piece at X 1800 with Dx 600 has its centre at 2100/2400
            // = 0.875, so it reads "door".
            if (p.Dx < 0.75 * len)
            {
                double r = (p.X + p.Dx / 2.0 - from) / len;
                bits.Add(PalText.In(lang, r < 1.0 / 3 ? "palPl_front" : r > 2.0 / 3 ? "palPl_door" : "palPl_middle"));
            }
            double y = p.Y + p.Dy / 2.0, wid = plan.Box.W;
            // Across the width, a centre beyond two thirds of W reads left, below one third reads
            // right, and anything between reads centre.
            bits.Add(PalText.In(lang, y > wid * 2.0 / 3 ? "palPl_left" : y < wid / 3 ? "palPl_right" : "palPl_centre"));
            // The support is a piece whose top lies within 5 of this piece's Z and whose footprint
            // overlaps it with positive area; among several, the heaviest is named.
            PalPlaced under = p.Z == 0 ? null : plan.P
                .Where(q => q != p && Math.Abs(q.Top - p.Z) <= 5
                    && Math.Min(q.X1, p.X1) - Math.Max(q.X, p.X) > 0
                    && Math.Min(q.Y + q.Dy, p.Y + p.Dy) - Math.Max(q.Y, p.Y) > 0)
                .OrderByDescending(q => q.U.Kg).FirstOrDefault();
            bits.Add(under == null ? PalText.In(lang, "palPl_floor") : PalText.F(lang, "palPl_on", under.U.Key));
            return string.Join(", ", bits.ToArray());
        }

        // the C/G paragraph
        public static string CogLine(string lang, PalPlan p, PalSettings st, string moment, PalAccUsed acc)
        {
            PalBox b = p.Box;
            // Lateral offset within CogWid % of the width, and height within CogHeight % of the
            // box height.
            bool mid = Math.Abs(p.CogY - b.W / 2.0) <= st.CogWid / 100.0 * b.W + 1e-6;
            bool if_ = p.CogZ <= st.CogHeight / 100.0 * b.H + 1e-6;
            string bad = PalText.In(lang, moment == "b" ? "palTheory" : "palBeyondCheck");
            string ok = PalText.In(lang, "palOk");
            // Offsets are shown in cm (mm / 10), and the allowed lengthwise offset as CogLen % of
            // L, also in cm.
            return PalText.F(lang, "palResCog",
                N(lang, Math.Abs(p.CogOff) / 10.0, "0"), PalText.In(lang, p.CogOff < 0 ? "palCogFront" : "palCogDoor"),
                N(lang, st.CogLen / 100.0 * b.L / 10.0, "0"), CogVerdict(lang, p, st, moment, acc),
                N(lang, Math.Abs(p.CogY - b.W / 2.0) / 10.0, "0"), N(lang, p.CogZ, "#,##0"),
                mid ? ok : bad, if_ ? ok : bad);
        }

        public static string FloorLine(string lang, PalPlan p, string moment, PalAccUsed acc)
        {
            double lim = p.FloorBase > 0 ? p.FloorBase : p.FloorLimit;
            // The worst metre is shown by its middle in metres: MaxPerMAt plus half a metre, or
            // half the box length when the box is shorter. MaxPerMAt 2000 gives 2.5.
            return PalText.F(lang, "palResFloor",
                N(lang, p.MaxPerM, "#,##0"),
                N(lang, (p.MaxPerMAt + Math.Min(1000, p.Box.L) / 2.0) / 1000.0, "0.0"),
                N(lang, lim, "#,##0"), FloorVerdict(lang, p, moment, acc));
        }

        public static string Text(string lang, PalOutcome o, PalSettings st, string moment, string bookLang)
        {
            // Report with no acceptances and no typed homes, so no decisions section is written.
            return Text(lang, o, st, moment, bookLang, null, null);
        }

        public static string Text(string lang, PalOutcome o, PalSettings st, string moment, string bookLang, PalAccUsed acc, IEnumerable<PalJournalRow> apart)
        {
            var sb = new StringBuilder();
            Func<double, string> f = v => N(lang, v, "#,##0");
            if (moment == "b")
            {
                sb.Append(PalText.In(lang, "palResTheory")).Append("\r\n\r\n");
            }
            // Each box line shows how many pieces were placed out of all input units.
            int target = o.Input.Count;
            foreach (PalPlan p in o.Plans)
            {
                PalBox b = p.Box;
                sb.Append(PalText.F(lang, "palResBox",
                    b.Code, p.BoxNo, p.P.Count, target, f(p.Kg), N(lang, WeightPct(p), "0"), N(lang, FloorPct(p), "0"), N(lang, VolPct(p), "0"),
                    PalText.In(lang, "palLim_" + Limit(p)))).Append("\r\n");
                sb.Append(CogLine(lang, p, st, moment, acc));
                if (moment != "b" && CogBeyondMax(p, st))
                {
                    sb.Append(" ").Append(PalText.F(lang, "palRefused", N(lang, st.CogLenMax, "0.#")));
                }
                sb.Append("\r\n");
                sb.Append(FloorLine(lang, p, moment, acc));
                sb.Append(" ").Append(PalText.F(lang, "palResSecure", p.Secure.Count, PalText.In(bookLang, "palShLoad"))).Append("\r\n");
                // Pieces over 3000 kg each get a forklift line, in loading step order.
                foreach (PalPlaced q in p.P.Where(q => q.U.Kg > 3000).OrderBy(q => q.Step))
                {
                    sb.Append(PalText.F(lang, "palResForklift", q.U.Key)).Append("\r\n");
                }
                var starts = new List<string>();
                if (p.Stopped)
                {
                    starts.Add(PalText.F(lang, "palStopped", p.StartsDone));
                }
                else if (p.Capped)
                {
                    starts.Add(PalText.F(lang, "palCapped", p.StartsDone));
                }
                // A stop or cap note, when there is one, comes before the start number, the starts
                // done and the seed.
                starts.Add(PalText.F(lang, "palStart", p.StartNo, p.StartsDone, p.Seed.ToString(CultureInfo.InvariantCulture)));
                sb.Append("(").Append(string.Join(" · ", starts.ToArray())).Append(")\r\n\r\n");
            }
            // Leftover units follow in Ord order; a unit with no recorded reason is reported as
            // "stack".
            foreach (PalUnit u in o.Left.OrderBy(u => u.Ord))
            {
                string why;
                if (!o.Why.TryGetValue(u, out why))
                {
                    why = "stack";
                }
                sb.Append(PalText.F(lang, "palResLeft", u.Key, f(u.Kg), PalText.In(lang, "palLeft_" + why))).Append("\r\n");
            }
            if (o.Candidate != "" && o.CandidateOutcome != null)
            {
                PalOutcome c = o.CandidateOutcome;
                // For the alternative, its worst C/G offset across all its plans is shown in cm.
                double off = c.Plans.Max(p => Math.Abs(p.CogOff)) / 10.0;
                sb.Append(PalText.F(lang, "palResAlt", o.Candidate, c.Loaded, c.Input.Count, N(lang, off, "0")));
                if (moment == "b")
                {
                    sb.Append(" ").Append(PalText.F(lang, "palHypCheck", o.Candidate));
                }
                sb.Append("\r\n");
            }
            List<string> decs = Decisions(lang, acc, apart);
            if (decs.Count > 0)
            {
                sb.Append("\r\n").Append(PalText.In(lang, "palDecHead")).Append("\r\n")
                    .Append(string.Join("\r\n", decs.ToArray())).Append("\r\n");
            }
            // TrimEnd drops the blank lines that follow the last section.
            return sb.ToString().TrimEnd();
        }
    }

    // One load in hand.
    public sealed class PalContext
    {
        public PalList List;
        public string Dir = "";
        public string ListPath = "";
        public string Supplier = "";
        /// <summary>
        /// The default is "fr" until a caller sets it.
        /// </summary>
        public string BookLang = "fr";
        /// <summary>
        /// Named settings kept as raw strings.
        /// </summary>
        public Dictionary<string, string> Settings = new Dictionary<string, string>();
        public bool Shot;
        public Font Font;
        public ImsStore Ims;
    }
}
