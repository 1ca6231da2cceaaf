/*
 * Builds display text and an emission generation number for machine records; EngModel.Parse turns
 * a comma-separated list of pipe-delimited fields into engine model entries. Machine's year
 * properties combine YearFrom, YearTo and YearStatus into long or short range text through L.
 * Generation scores Emissions with Bucket, then Market, and if neither matches it falls back to
 * year thresholds on YearFrom. GenName and GenShort turn that score into text from GenNames.
 */
using System;
using System.Linq;

namespace ValroLor
{
    public struct EngModel
    {
        public string Tok, Size;
        public char Elec;
        public static EngModel[] Parse(string s)
        {
            // Null or empty input gives an empty array instead of one blank entry.
            if (string.IsNullOrEmpty(s)) return new EngModel[0];
            // Each comma item splits on '|' into token, size and the first char of the third
            // field, and items with an empty token are dropped; "A|2.2|D,,B" gives {A,"2.2",'D'}
            // and {B,"",' '}.
            return s.Split(',').Select(x => x.Split('|')).Where(x => x[0] != "").Select(x => new EngModel
            {
                Tok = x[0], Size = x.Length > 1 ? x[1] : "", Elec = x.Length > 2 && x[2] != "" ? x[2][0] : ' '
            }).ToArray();
        }
    }

    public class Machine
    {
        public string Make, Model, Type, YearFrom, YearTo, YearStatus, Market, Engine, Family, Emissions, ModelFamily;
        public bool Jv, MakerUnknown;
        public string Years
        {
            get
            {
                if (YearFrom == "" && YearTo == "") return L.T("yUnknown");
                // "present" in YearTo marks an open-ended range.
                if (YearFrom != "" && YearTo == "present") return L.F("yToday", YearFrom);
                if (YearFrom != "" && YearTo == "") return L.F("yFrom", YearFrom);
                if (YearFrom == "" && YearTo != "") return L.F("yUntil", YearTo == "present" ? L.T("today") : YearTo);
                return YearFrom + " - " + YearTo;
            }
        }
        public string YearCheck
        {
            get
            {
                // Only these three statuses count as verified; any other value falls to
                // notVerified.
                if (YearStatus == "verified" || YearStatus == "verified_checked" || YearStatus == "corrected") return L.T("verified");
                if (YearStatus == "single_source") return L.T("oneSource");
                return L.T("notVerified");
            }
        }
        public string YearsShort
        {
            get
            {
                string s;
                if (YearFrom == "" && YearTo == "") s = "?";
                else if (YearTo == "present") s = (YearFrom == "" ? "?" : YearFrom) + " -> " + L.T("now");
                else if (YearTo == "") s = YearFrom + " ->";
                else s = (YearFrom == "" ? "?" : YearFrom) + " - " + YearTo;
                // YearFrom "1998" with YearTo "present" gives "1998 -> " plus L.T("now"), and
                // single_source appends " (1 src)".
                return s + (YearStatus == "single_source" ? " (1 src)" : "");
            }
        }
        public string EngineLabel
        {
            get
            {
                var p = (Engine ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                // Walking backward lets RemoveAt drop a word that repeats its neighbour, ignoring
                // case, without shifting words not yet checked; "Cummins cummins QSB" becomes
                // "Cummins QSB".
                for (int i = p.Count - 1; i > 0; i--)
                    if (string.Equals(p[i], p[i - 1], StringComparison.OrdinalIgnoreCase)) p.RemoveAt(i);
                return string.Join(" ", p);
            }
        }
        public EngModel[] Models = new EngModel[0];
        // Emission generations (0 = pre-regulation ... 6 = Stage V).
        public static readonly string[] GenNames = { "Non-certified / Tier 0", "Tier 1 / Stage I", "Tier 2 / Stage II / Euro 2-3", "Tier 3 / Stage IIIA / EPA04-07 / Euro 4", "Tier 4i / Stage IIIB / EPA10 / Euro 5", "Tier 4F / Stage IV / EPA13 / Euro 6", "Stage V / EPA17-21" };
        /// <summary>
        /// g must lie in 0..6 or the array index throws.
        /// </summary>
        public static string GenName(int g) { return g == 0 ? (L.T("noncert") + " / Tier 0") : GenNames[g]; }
        /// <summary>
        /// Keeps the text before the first '/', so 3 gives "Tier 3".
        /// </summary>
        public static string GenShort(int g) { return GenName(g).Split('/')[0].Trim(); }
        public static int Bucket(string text)
        {
            // Padding with spaces and turning '-' and '_' into spaces lets patterns such as " bs4
            // " match at either end; "Tier-4F" becomes " tier 4f ".
            string t = " " + (text ?? "").ToLowerInvariant().Replace("-", " ").Replace("_", " ") + " ";
            // Rules run from newest to oldest, so text naming several standards gets the first
            // match.
            if (t.Contains("stage v ") || t.Contains("stage 5") || t.Contains("epa17") || t.Contains("epa 17") || t.Contains("epa21") || t.Contains("epa 21")) return 6;
            // 2017-onward model years ("MY18", "model year 2020") mean Stage V too
            for (int y = 17; y <= 30; y++) if (t.Contains("model year " + y + " ") || t.Contains("model year 20" + y + " ") || t.Contains(" my" + y + " ")) return 6;
            // Bharat checks must precede the generic stage checks, because "bharat stage iv"
            // contains "stage iv" and would otherwise score 5 instead of 3.
            if (t.Contains(" bs6 ") || t.Contains(" bs vi ") || t.Contains("bharat stage vi")) return 5;
            if (t.Contains(" bs4 ") || t.Contains(" bs iv ") || t.Contains("bharat stage iv"))   return 3;
            if (t.Contains(" bs3 ") || t.Contains(" bs iii ") || t.Contains("bharat stage iii")) return 2;
            if (t.Contains("tier 4 final") || t.Contains("tier 4f") || t.Contains("tier4f") || t.Contains(" t4f")
                || t.Contains("stage iv") || t.Contains("stage 4") || t.Contains("epa13") || t.Contains("epa 13") || t.Contains("euro 6") || t.Contains("euro vi") || t.Contains("euro6")) return 5;
            if (t.Contains("tier 4 interim") || t.Contains("tier 4i") || t.Contains("tier4i") || t.Contains(" t4i")
                || t.Contains("stage iiib") || t.Contains("stage 3b") || t.Contains("epa10") || t.Contains("epa 10") || t.Contains("euro 5") || t.Contains("euro v ") || t.Contains("euro5") || t.Contains("china iv") || t.Contains("china 4")) return 4;
            // Plain "tier 4" scores 5 only after the final and interim forms failed to match.
            if (t.Contains("tier 4")) return 5;
            // "stage iii" is reached only once "stage iiib" has already returned 4, and it catches
            // "stage iii" text before the "stage ii" check below can score it 2.
            if (t.Contains("tier 3") || t.Contains("tier3") || t.Contains("stage iiia") || t.Contains("stage 3a") || t.Contains("stage iii")
                || t.Contains("epa07") || t.Contains("epa 07") || t.Contains("epa04") || t.Contains("epa 04") || t.Contains("euro 4") || t.Contains("euro iv") || t.Contains("china iii") || t.Contains("china 3")) return 3;
            if (t.Contains("tier 2") || t.Contains("tier2") || t.Contains("stage ii") || t.Contains("euro 3") || t.Contains("euro iii") || t.Contains("euro 2") || t.Contains("euro ii") || t.Contains("epa98") || t.Contains("china ii")) return 2;
            if (t.Contains("tier 1") || t.Contains("tier1") || t.Contains("stage i ") || t.Contains("euro 1") || t.Contains("epa94")) return 1;
            if (t.Contains("non certified") || t.Contains("non cert") || t.Contains("uncertified") || t.Contains("tier 0") || t.Contains("unregulated") || t.Contains("non regulated")) return 0;
            // -1 means no known standard was found.
            return -1;
        }
        public int Generation
        {
            get
            {
                // Emissions text wins over Market text, and both win over the year.
                int g = Bucket(Emissions);
                if (g < 0) g = Bucket(Market);
                if (g >= 0) return g;
                // An empty or non-numeric YearFrom gives -1; for example YearFrom "2012" passes
                // the 2010 limit and returns 4.
                int y; if (!int.TryParse(YearFrom, out y)) return -1;
                if (y <= 1995) return 0; if (y <= 2000) return 1; if (y <= 2005) return 2; if (y <= 2010) return 3; if (y <= 2013) return 4; if (y <= 2018) return 5; return 6;
            }
        }
    }
}
