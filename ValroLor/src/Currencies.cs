using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
namespace ValroLor
{
    // Currency names per UI language, for matching typed text back to a currency code.
    // Loaded from a tab-separated file; a short list of codes is used when the file is missing.
    public static class Currencies
    {
        public class Info { public string Code = ""; public string[] Names = new string[5]; }
        static List<Info> all = new List<Info>();
        static Dictionary<string, string> ofCountry = new Dictionary<string, string>();
        static readonly string[] Fallback = { "USD", "EUR", "CNY", "GBP", "DZD", "JPY", "INR", "TRY", "AED" };
        public static void Load(string file)
        {
            // Both tables are replaced on every call. A missing file yields the fallback codes
            // with an empty country map.
            all = new List<Info>(); ofCountry = new Dictionary<string, string>();
            if (File.Exists(file))
                foreach (string line in File.ReadAllLines(file, Encoding.UTF8))
                {
                    string[] f = line.Split('\t');
                    // Lines with too few fields or an unknown tag are ignored silently.
                    if (f[0] == "CUR" && f.Length >= 7)
                        all.Add(new Info { Code = f[1], Names = new string[] { f[2], f[3], f[4], f[5], f[6] } });
                    else if (f[0] == "TERR" && f.Length >= 3) ofCountry[f[1]] = f[2];
                }
            // The fallback only applies when no CUR rows were read. TERR rows alone do not prevent
            // it.
            if (all.Count == 0) // degrade gracefully without the generated file
                foreach (string c in Fallback) all.Add(new Info { Code = c, Names = new string[] { c, c, c, c, c } });
        }
        public static IList<Info> All { get { return all; } }
        public static bool Known(string code) { return all.Any(x => x.Code == code); }
        public static string OfCountry(string iso)
        { string c; return ofCountry.TryGetValue(iso ?? "", out c) ? c : ""; }
        public static string Name(string code, int lang)
        {
            var x = all.FirstOrDefault(c => c.Code == code);
            return x == null ? "" : AdditionalUiLanguages.Select(x.Names, lang) ?? "";
        }
        // accent- and case-insensitive, ignoring combining marks
        static string Norm(string s)
        {
            // Decomposes accented letters so that stripping the marks afterwards leaves the base
            // letter. For example, "Dólar" becomes "dolar".
            string f = (s ?? "").Trim().ToLowerInvariant().Normalize(NormalizationForm.FormD);
            StringBuilder b = new StringBuilder();
            foreach (char c in f)
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) b.Append(c);
            return b.ToString();
        }
        // Resolve what was typed to a currency code:
        //   1. an exact match of any of its names (or its code, where the name is the code)
        //   2. otherwise every typed word must equal a word of a name, or begin one when it has
        //      at least four letters; CJK text is matched anywhere inside a name.
        //
        // Returns the single resolution, or null; on null a non-empty `many` names the
        // competing currencies so the caller can ASK rather than silently pick one.
        public static string FromText(string text, out string many)
        {
            many = "";
            string t = Norm(text);
            // Text that normalizes to fewer than two characters is never resolved, and many stays
            // empty.
            if (t.Length < 2) return null;

            // 1: a full name in any language.
            var exact = all.Where(x => x.Names.Any(n => Norm(n) == t))
                           .Select(x => x.Code).Distinct().ToList();
            // Two or more exact matches do not return here. They fall through to the word match,
            // which may still report them in many.
            if (exact.Count == 1) return exact[0];

            // 2: whole-word or word-prefix match against the name tokens.
            Func<string, string[]> words = s => s.Split(new[] { ' ', '-', '\'', '(', ')', '.', ',' },
                                                       StringSplitOptions.RemoveEmptyEntries);
            var typed = words(t);
            // CJK text has no word separators, so it is matched by containment instead.
            bool cjk = t.Any(ch => ch >= 0x2E80);
            Func<string, bool> hit = n =>
            {
                string name = Norm(n);
                if (cjk) return name.Contains(t);
                var nw = words(name);
                // A typed word of four or more letters may be a prefix of a name word, while
                // shorter ones must match whole. For example, "dolla" matches "dollar" but "dol"
                // does not.
                return typed.All(w => nw.Any(x => x == w || (w.Length >= 4 && x.StartsWith(w, StringComparison.Ordinal))));
            };
            var hits = all.Where(x => x.Names.Any(hit))
                          .Select(x => x.Code).Distinct().ToList();
            if (hits.Count == 1) return hits[0];
            if (hits.Count > 1)
                many = string.Join(", ", hits.Take(10).ToArray()) + (hits.Count > 10 ? "..." : "");
            return null;
        }
    }
}
