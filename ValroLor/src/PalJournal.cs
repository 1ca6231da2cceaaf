/*
 * Keeps a tab-separated event journal beside a source file, reads it back into rows, and folds
 * those rows into correction state tied to one source digest; it also keeps a title-to-role memory
 * file. New builds a row with cleaned fields, and Line joins it into one tab-separated line. Read
 * parses lines back, counting rejected ones. PalCorr.From replays rows in journal order, honouring
 * the last reset and the last pallet.build plan, into Last, Added and seen, which Acc, Pkg, Part,
 * Void and Review then query against Sha. PalMemory loads mapping.tsv, overlays the header titles
 * of one sheet, and rewrites the whole file sorted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace ValroLor
{
    /// <summary>
    /// One journal record; its seven fields are the seven columns of Header, in the same order.
    /// </summary>
    public sealed class PalJournalRow
    {
        public string Time = "";
        public string User = "";
        public string Sha = "";
        public string Kind = "";
        public string Key = "";
        public string Field = "";
        public string Value = "";
    }
    // file-backed, append-only package event log, beside the source:
    //   base_name.pal.tsv
    // Every record stores the source SHA-256, so reopening a moved or
    // externally-updated source can check whether remembered state belongs to these bytes.
    public static class PalJournal
    {
        public static string PathFor(string folder, string stem) { return Path.Combine(folder, stem + ".pal.tsv"); }
        /// <summary>
        /// Read counts any row whose kind is not one of these as bad; New does not pass Kind
        /// through Clean or check it.
        /// </summary>
        static readonly string[] Kinds = new[] { "src", "out", "plan", "pkg", "add", "acc", "seen", "reset", "part" };
        public const string Header = "time\tuser\tsha\tkind\tkey\tfield\tvalue";
        // read everything, advisory share; bad complete lines are counted, an
        // unterminated trailing fragment is an interrupted append (skipped)
        public static List<PalJournalRow> Read(string path, out int bad)
        {
            bad = 0;
            var list = new List<PalJournalRow>();
            if (!File.Exists(path)) return list;
            string txt = new UTF8Encoding(false, false).GetString(InvoiceImport.ReadShared(path, 64 * 1024 * 1024));
            if (txt.Length > 0 && txt[0] == '\uFEFF') txt = txt.Substring(1);
            var lines = txt.Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                bool tail = i == lines.Length - 1;
                string ln = lines[i].TrimEnd('\r');
                if (ln.Trim() == "") continue;
                if (i == 0 && ln.StartsWith("time\t")) continue; // header
                if (tail || ln.IndexOf('\0') >= 0) { bad++; continue; }
                var f = ln.Split('\t');
                // Clean keeps tabs out of written values, so a valid line splits into exactly
                // seven fields; out values must be 64 lowercase hex characters, so uppercase
                // digests are rejected.
                if (f.Length != 7 || Array.IndexOf(Kinds, f[3]) < 0 || (f[3] == "out" && !IsSha(f[6]))) { bad++; continue; }
                list.Add(new PalJournalRow { Time = f[0], User = f[1], Sha = f[2], Kind = f[3],
                    Key = f[4], Field = f[5], Value = f[6] });
            }
            return list;
        }
        public static string Row(string sha, string kind, string key, string field, string value)
        {
            return Line(New(sha, kind, key, field, value));
        }
        /// <summary>
        /// Null or empty becomes "-" so no column is blank; tab, CR, LF and NUL become spaces so
        /// the row stays one seven-column line. Reading back yields "-", not "".
        /// </summary>
        static string Clean(string s) { return string.IsNullOrEmpty(s) ? "-" : s.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ').Replace('\0', ' '); }
        // One event is created once and then round-tripped through a line.
        public static PalJournalRow New(string sha, string kind, string key, string field, string value)
        {
            // Local time at second resolution, formatted with invariant culture.
            return new PalJournalRow { Time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                User = Clean(Environment.UserName), Sha = Clean(sha), Kind = kind,
                Key = Clean(key), Field = Clean(field), Value = Clean(value) };
        }
        public static string Line(PalJournalRow r)
        {
            return string.Join("\t", new[] { r.Time, r.User, r.Sha, r.Kind, r.Key, r.Field, r.Value });
        }
        // the last matching out event wins
        static bool IsSha(string s) { return s.Length == 64 && s.All(ch => ch >= '0' && ch <= '9' || ch >= 'a' && ch <= 'f'); }
        public static string LastOut(List<PalJournalRow> rows, string fileName)
        {
            // The file name is compared ordinally ignoring case; Outs returns every match in
            // journal order, and this returns only the last one's Value, or null.
            var hit = rows.LastOrDefault(x => x.Kind == "out" && string.Equals(x.Field, fileName, StringComparison.OrdinalIgnoreCase));
            return hit == null ? null : hit.Value;
        }
        public static List<string> Outs(List<PalJournalRow> rows, string fileName)
        {
            return rows.Where(x => x.Kind == "out" && string.Equals(x.Field, fileName, StringComparison.OrdinalIgnoreCase)).Select(x => x.Value).ToList();
        }
        /// <summary>
        /// Exact ordinal match on the digest.
        /// </summary>
        public static bool HasSrc(List<PalJournalRow> rows, string sha) { return rows.Any(x => x.Kind == "src" && x.Sha == sha); }
    }
    // SHA-bound pallet correspondence. A `plan` marks pallet.build's materialised rows;
    // `add` names added packages; `pkg` fields are the author's correction; `acc` is the acceptance.
    // An acceptance is current only when it names this SHA; "no" revokes the same key.
    public sealed class PalCorr
    {
        public string Sha = "";
        /// <summary>
        /// Highest A-number across every add row, including rows before a reset.
        /// </summary>
        public int MaxA;
        /// <summary>
        /// Keyed by K(kind, key, field); later rows overwrite earlier ones, so each entry is the
        /// newest pkg, acc or part row for that key and field.
        /// </summary>
        public readonly Dictionary<string, PalJournalRow> Last = new Dictionary<string, PalJournalRow>(StringComparer.Ordinal);
        /// <summary>
        /// The first add row for each key, in journal order; later adds of the same key are
        /// ignored.
        /// </summary>
        public readonly List<PalJournalRow> Added = new List<PalJournalRow>();
        readonly HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Journal fields come from lines split on "\n", so joining with "\n" cannot make two
        /// different triples collide.
        /// </summary>
        static string K(string kind, string key, string field) { return kind + "\n" + key + "\n" + field; }
        // a `reset` event discards every earlier event, but MaxA remains monotonic.
        public static PalCorr From(IEnumerable<PalJournalRow> rows, string sha)
        {
            var c = new PalCorr { Sha = sha ?? "" };
            var all = (rows ?? new PalJournalRow[0]).ToList();
            int from = all.FindLastIndex(r => r.Kind == "reset") + 1;
            int planAt = all.FindLastIndex(r => r.Kind == "plan" && r.Field == "pallet.build");
            for (int i = 0; i < all.Count; i++)
            {
                var r = all[i]; int t = TypedNo(r.Key);
                // Runs before the reset check: add A3, reset, add A1 leaves MaxA 3 and NextKey
                // "A4".
                if (r.Kind == "add" && t > c.MaxA) c.MaxA = t; // never-reused allocation state
                if (i < from) continue;
                // pkg, acc and seen rows about P-keys written before the last pallet.build plan
                // are ignored; part rows and A-keys survive.
                if (i < planAt && (r.Kind == "pkg" || r.Kind == "acc" || r.Kind == "seen") && BuiltKey(r.Key)) continue;
                // An unreadable value is dropped rather than stored, so a later kg "0" leaves an
                // earlier "12.5" in place.
                if (r.Kind == "pkg" && !Readable(r.Field, r.Value)) continue;
                if (r.Kind == "part" && !PartReadable(r.Field, r.Value)) continue;
                if (r.Kind == "pkg" || r.Kind == "acc" || r.Kind == "part") c.Last[K(r.Kind, r.Key, r.Field)] = r;
                else if (r.Kind == "add" && t > 0 && !c.Added.Any(a => a.Key == r.Key)) c.Added.Add(r);
                else if (r.Kind == "seen" && r.Sha == c.Sha) c.seen.Add(r.Key);
            }
            return c;
        }
        public static bool Readable(string field, string v)
        {
            var ic = CultureInfo.InvariantCulture; int n; double q;
            switch (field)
            {
                case "include": return v == "yes" || v == "no" || v == "apart";
                case "kind": return v == "pallet" || v == "case" || v == "carton" || v == "unknown";
                case "stack": return v == "case" || v == "pallet" || v == "fragile";
                // Float style accepts exponents such as "1e3"; "NaN" parses but fails q > 0, so it
                // is rejected.
                case "kg": return double.TryParse(v, NumberStyles.Float, ic, out q) && q > 0d && q <= 100000d;
                // NumberStyles.None allows digits only, so "+5", " 5" and "1,200" fail; the
                // accepted range is 1 to 20000.
                case "L": case "W": case "H": return int.TryParse(v, NumberStyles.None, ic, out n) && n > 0 && n <= 20000;
            }
            // Any other field is unreadable, so From drops pkg rows for it.
            return false;
        }
        public static bool PartReadable(string field, string v)
        {
            if (field == "marks") return PalMarks.FromCode(v) != null;
            // Parts accept only marks, L, W, H and kg; include, kind and stack are rejected here.
            return (field == "L" || field == "W" || field == "H" || field == "kg") && Readable(field, v);
        }
        // materialised package keys are P<digits>
        public static bool BuiltKey(string key)
        {
            // "P12" qualifies; "P" and "P-1" do not.
            return key != null && key.Length > 1 && key[0] == 'P' && key.Substring(1).All(ch => ch >= '0' && ch <= '9');
        }
        public PalJournalRow Part(string key, string field)
        {
            PalJournalRow r; return Last.TryGetValue(K("part", key, field), out r) ? r : null;
        }
        // field-level correction
        public PalJournalRow Pkg(string key, string field) { PalJournalRow r; return Last.TryGetValue(K("pkg", key, field), out r) ? r : null; }
        // typed keys are A<positive integer>
        public static int TypedNo(string key)
        {
            // "A07" gives 7 because leading zeros parse; "A", "A0" and values beyond int.MaxValue
            // give 0.
            int n; return key != null && key.Length > 1 && key[0] == 'A'
                && int.TryParse(key.Substring(1), NumberStyles.None, CultureInfo.InvariantCulture, out n) && n > 0 ? n : 0;
        }
        /// <summary>
        /// "A1" when no add has been seen.
        /// </summary>
        public string NextKey { get { return "A" + (MaxA + 1).ToString(CultureInfo.InvariantCulture); } }
        public PalJournalRow Acc(string key, string field)
        {
            // Because a "no" row overwrites the same Last entry, it revokes the acceptance; an
            // acceptance under another Sha also returns null.
            PalJournalRow r; return Last.TryGetValue(K("acc", key, field), out r) && r.Sha == Sha && r.Value != "no" ? r : null;
        }
        // Accepted assignments made against another source image: kept, not current.
        public int Void { get { return Last.Count(kv => kv.Value.Kind == "acc" && kv.Value.Sha != Sha && kv.Value.Value != "no"); } }
        // Packages authored against another source are offered for review until the
        // operator has seen the key under the current SHA.
        public bool Review(string key)
        {
            // A seen mark under this Sha wins; otherwise a key is offered when any newest pkg
            // field or any retained add row for it carries another Sha.
            return seen.Contains(key) ? false
                : Last.Values.Any(r => r.Kind == "pkg" && r.Key == key && r.Sha != Sha)
                || Added.Any(a => a.Key == key && a.Sha != Sha);
        }
    }
    // default column-role memory keyed by the lower-cased, whitespace/punctuation-normalised title.
    public static class PalMemory
    {
        public const string FileName = "mapping.tsv";
        public const string Header = "title\trole\tunit";
        static readonly CultureInfo IC = CultureInfo.InvariantCulture;
        /// <summary>
        /// Load drops rows whose non-empty role is not listed here; an empty role is kept.
        /// </summary>
        public static readonly string[] Roles = { "part", "name", "qty", "qtyctn", "ctns", "unit", "case", "caseto", "plt", "item", "net", "netunit", "nettotal", "netctn", "gross", "grossunit", "grosstotal", "grossctn", "dims", "len", "wid", "hgt", "cbm" };
        public static string PathFor(string listPath)
        {
            string folder = Path.GetDirectoryName(Path.GetFullPath(listPath)) ?? "";
            // The memory lives in a "palettes" folder beside the list file.
            return Path.Combine(Path.Combine(folder, "palettes"), FileName);
        }
        public static string Key(string title)
        {
            // Trims, lower-cases, then removes whitespace and the listed punctuation, including
            // full-width parentheses and colon: "Net Wt. (kg)" becomes "netwtkg".
            return System.Text.RegularExpressions.Regex.Replace((title ?? "").Trim().ToLowerInvariant(), @"[\s\.\:\(\)\[\]_\-/'（）：]", "");
        }
        public static Dictionary<string, PalMemo> Load(string path)
        {
            var map = new Dictionary<string, PalMemo>();
            try
            {
                if (!File.Exists(path)) return map;
                // Reads at most 1 MiB.
                var b = InvoiceImport.ReadShared(path, 1048576L);
                string txt = new UTF8Encoding(false, false).GetString(b);
                foreach (var raw0 in txt.Split('\n'))
                {
                    string raw = raw0.TrimEnd('\r');
                    var f = raw.Split('\t');
                    // Rows with fewer than three columns or an empty title are skipped; a later
                    // duplicate title overwrites an earlier one.
                    if (f.Length < 3 || f[0] == "") continue;
                    if (f[0] == "title" && f[1] == "role") continue;
                    if (f[0].IndexOf('\0') >= 0) continue;
                    if (f[1] != "" && Array.IndexOf(Roles, f[1]) < 0) continue;
                    double factor;
                    // NaN passes both range comparisons, hence the IsNaN test; an out-of-range or
                    // unparsable factor becomes 0 and the row is still kept.
                    if (!double.TryParse(f[2], NumberStyles.Float, IC, out factor) || factor < 0 || factor > 1000000d || double.IsNaN(factor)) factor = 0;
                    map[f[0]] = new PalMemo { Role = f[1], Factor = factor };
                }
            }
            catch (Exception) { map.Clear(); }
            return map;
        }
        public static void Save(string path, List<Xlsx.SheetRows> sheets, PalMap map)
        {
            // Existing entries are kept, and titles from this sheet's header row replace them.
            var map0 = Load(path);
            var s = sheets[map.Sheet];
            foreach (int cIdx in Enumerable.Range(0, s.Rows[map.HeaderRow].Count))
            {
                // Skips numeric header cells, blank titles and titles over 100 characters.
                if (s.Numeric[map.HeaderRow][cIdx]) continue;
                string raw = (s.Rows[map.HeaderRow][cIdx] ?? "").Trim();
                if (raw == "" || raw.Length > 100) continue;
                // The first role mapped to this column, or "" when none; storing "" overwrites a
                // remembered role for the same title, and a missing factor stays 0.
                string role = map.Roles.Where(kv => kv.Value == cIdx).Select(kv => kv.Key).FirstOrDefault() ?? "";
                double factor; map.Factors.TryGetValue(cIdx, out factor);
                string key = Key(raw);
                if (key == "") continue;
                map0[key] = new PalMemo { Role = role, Factor = factor };
            }
            var sb = new StringBuilder("title\trole\tunit\r\n");
            foreach (var kv in map0.OrderBy(k => k.Key, StringComparer.Ordinal))
                sb.Append(kv.Key).Append('\t').Append(kv.Value.Role).Append('\t').Append(kv.Value.Factor.ToString("R", IC)).Append("\r\n");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            PalFiles.Write(path, new UTF8Encoding(false).GetBytes(sb.ToString()));
        }
    }
}
