/*
 * Builds the "Also fits" section of a part's details: other numbers of the same brand that an
 * other-brand part is listed as the same as. The section comes from two data sources. Pack data
 * uses integer records and runs in one pass under a time limit. The catalogue uses string ids read
 * through a caching Reader, which throws Late once its per-step budget is spent. Both paths group
 * same-brand numbers into cores, compare cores by name words, categories and sizes, then rank and
 * render them. A catalogue search that ran out of time shows a searching note, and Continue reruns
 * its steps on a Windows Forms timer until it can swap the finished section in for that note.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace ValroLor
{
    /// <summary>
    /// The kinds cache and the continuing table are static, so they are shared by every search and
    /// every details box.
    /// </summary>
    public static class RelatedNumbers
    {
        /// <summary>
        /// One line of the section. Numbers[0] is the number shown first, and the rest are printed
        /// as older numbers. Via holds the other-brand numbers that led to the family.
        /// </summary>
        public sealed class Family
        {
            /// <summary>
            /// Only the catalogue path sets this, when no validated link reached the family; pack
            /// families leave it false.
            /// </summary>
            public bool Unverified;
            public List<string> Numbers = new List<string>();
            public string Name = "";
            public List<string> Via = new List<string>();
        }

        public sealed class Result
        {
            /// <summary>
            /// Includes the families cut off by MaxShown: with 15 ranked families, Families holds
            /// 12, More is 3 and Count is 15.
            /// </summary>
            public int Count { get { return Families.Count + More; } }
            public int More;
            public bool Stopped;   // the lookup ran out of its time; a note takes its place
            public string Brand = "";
            public List<Family> Families = new List<Family>();
            /// <summary>
            /// Filled with "Brand Number" for other-brand parts judged to be kits or range
            /// variants; Append does not print it.
            /// </summary>
            public List<string> Sets = new List<string>(); // packs made of this item
        }

        // Render the "Also fits" section above a part's XREFS/Superseded listing.
        public static void Append(StringBuilder sb, Result r)
        {
            // Renders as a finished result, so a stopped result gets the final "stopped" note
            // rather than the "searching" one.
            Append(sb, r, false);
        }

        internal static void Append(StringBuilder sb, Result r, bool searching)
        {
            // Writes nothing when there are no families and the search did not stop; a stopped
            // search with no families still writes the title and a note.
            if (sb == null || r == null || r.Families.Count == 0 && !r.Stopped) return;
            // Called before Title, Note, T and F so that the text they return is ready.
            RelatedNumbersText.Init();
            // The count in parentheses is shown only when families exist, and it includes the
            // hidden More.
            sb.AppendLine(RelatedNumbersText.Title(r.Brand)
                          + (r.Families.Count > 0 ? "  (" + r.Count + ")" : ""));
            if (r.Families.Count > 0)
            {
                // Text is wrapped at 57 columns behind a three-space indent, so each line ends by
                // column 60.
                foreach (string line in Data.WrapColumns(RelatedNumbersText.Note(r.Brand), 57))
                    sb.AppendLine("   " + line);
                foreach (string line in Data.WrapColumns(RelatedNumbersText.T("advice"), 57))
                    sb.AppendLine("   " + line);
                // Number column width is the widest first number plus two; DefaultIfEmpty keeps
                // Max from failing when no family has a number. With widths 7 and 9, names start
                // 11 columns in.
                int width = r.Families.Where(f => f.Numbers.Count > 0)
                    .Select(f => Data.WidthW(f.Numbers[0])).DefaultIfEmpty(0).Max() + 2;
                foreach (Family f in r.Families)
                {
                    // A catalogue family can end up with no numbers when its parts could not be
                    // read; it is skipped.
                    if (f.Numbers.Count == 0) continue;
                    // At most three via numbers are shown: with five, the text reads "A, B, C +2".
                    string via = string.Join(", ", f.Via.Take(3).ToArray())
                        + (f.Via.Count > 3 ? " +" + (f.Via.Count - 3) : "");
                    sb.AppendLine(("   " + Data.PadW(f.Numbers[0], width) + f.Name
                        + "  " + RelatedNumbersText.F("via", via)
                        + (f.Unverified ? " " + RelatedNumbersText.T("unverified") : "")).TrimEnd());
                    // Older numbers wrap at 54 columns behind six spaces, so they end at the same
                    // column 60 as the lines above.
                    if (f.Numbers.Count > 1)
                    {
                        // Up to eight older numbers: with ten numbers in all, nine are older, so
                        // the first eight are listed followed by ", …".
                        string older = string.Join(", ", f.Numbers.Skip(1).Take(8).ToArray())
                            + (f.Numbers.Count - 1 > 8 ? ", …" : "");
                        foreach (string line in Data.WrapColumns(
                            RelatedNumbersText.F("older", older), 54))
                            sb.AppendLine("      " + line);
                    }
                }
                // One line tells how many ranked families were left out by MaxShown.
                if (r.More > 0) sb.AppendLine("   " + RelatedNumbersText.F("more", r.More));
            }
            // While a continuation is pending, the note says the search is still running; a final
            // result that still ran out of time says it stopped.
            if (r.Stopped)
                foreach (string line in Data.WrapColumns(RelatedNumbersText.T(searching ? "searching" : "stopped"), 57))
                    sb.AppendLine("   " + line);
            // Blank line separating this section from the listing that follows it.
            sb.AppendLine();
        }

        // Finish the groups of a catalogue search that ran out of its part of the shared
        // budget.
        public static void Continue(TextBoxBase details, CatalogueSearch search)
        {
            // Any earlier continuation for the same box is stopped first, even when the new search
            // will not run, so a box has at most one.
            if (details == null) return;
            Continuation previous;
            if (continuing.TryGetValue(details, out previous)) previous.Stop();
            // Continues only when the box still shows the exact text the search wrote (Shown),
            // since that text is what gets replaced later.
            if (search == null || search.Shown == null || details.IsDisposed
                || details.Text.IndexOf(search.Shown, StringComparison.Ordinal) < 0) return;
            // Registered before starting; Continuation.Stop removes the entry only if it still
            // points to that continuation.
            Continuation next = new Continuation(details, search);
            continuing[details] = next;
            next.Start();
        }

        /// <summary>
        /// True from Continue until the continuation finishes, fails or is replaced.
        /// </summary>
        public static bool Continuing(TextBoxBase details)
        {
            return details != null && continuing.ContainsKey(details);
        }

        /// <summary>
        /// One pending continuation per details box; entries are removed in Continuation.Stop.
        /// </summary>
        private static readonly Dictionary<TextBoxBase, Continuation> continuing
            = new Dictionary<TextBoxBase, Continuation>();

        // Put the finished section where the searching note stood, changing nothing the person
        // had changed while the rest waited.
        private static void Replace(TextBoxBase box, string expected, string old, string section)
        {
            // Gives up if the box is gone or its text differs in any way from the text captured
            // when the continuation began.
            if (box.IsDisposed || box.Text != expected) return;
            // Only the first occurrence of the searching section is replaced.
            int at = expected.IndexOf(old, StringComparison.Ordinal);
            if (at < 0) return;
            string text = expected.Substring(0, at) + section + expected.Substring(at + old.Length);
            // Selection and scroll position are read before the text changes, so they can be
            // carried over to the new text.
            int start = box.SelectionStart;
            int length = box.SelectionLength;
            // Positions after the replaced block move by delta. For example, old is 40 characters
            // at 100 and section is 120, so delta is 80.
            int delta = section.Length - old.Length;
            int end = at + old.Length;
            int first = FirstVisibleLine(box);
            // The line of the block's end is measured in the old text and compared with the same
            // point in the new text below.
            int endLine = box.GetLineFromCharIndex(end);
            box.Text = text;
            // With the example numbers, a caret at 300 moves to 380. A selection reaching into the
            // block collapses to an empty caret at its own start, or at 100 if it began inside the
            // block.
            if (start >= end) start += delta;
            else if (start + length > at) { start = Math.Min(start, at); length = 0; }
            // Clamped so Select never gets a range outside the new text.
            start = Math.Max(0, Math.Min(start, text.Length));
            length = Math.Max(0, Math.Min(length, text.Length - start));
            box.Select(start, length);
            // If the view started at or below the end of the replaced block, it moves by the
            // number of lines the block grew or shrank, so the same content stays in view.
            if (first >= endLine) first += box.GetLineFromCharIndex(at + section.Length) - endLine;
            ScrollTo(box, first);
        }

        /// <summary>
        /// Win32 SendMessage, used for edit-control messages that TextBoxBase does not expose.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// EM_GETFIRSTVISIBLELINE: returns the index of the top visible line.
        /// </summary>
        private const int EmGetFirstVisibleLine = 0xCE;
        /// <summary>
        /// EM_LINESCROLL: scrolls vertically by the line count passed in lParam.
        /// </summary>
        private const int EmLineScroll = 0xB6;

        /// <summary>
        /// Returns 0 without a window handle, because no message can be sent.
        /// </summary>
        internal static int FirstVisibleLine(TextBoxBase box)
        {
            return box.IsHandleCreated ? SendMessage(box.Handle, EmGetFirstVisibleLine, IntPtr.Zero, IntPtr.Zero).ToInt32() : 0;
        }

        private static void ScrollTo(TextBoxBase box, int line)
        {
            if (!box.IsHandleCreated) return;
            // EM_LINESCROLL is relative, so the distance from the current top line is sent; a zero
            // distance sends nothing.
            int by = line - FirstVisibleLine(box);
            if (by != 0) SendMessage(box.Handle, EmLineScroll, IntPtr.Zero, new IntPtr(by));
        }

        /// <summary>
        /// Maps abbreviations and variant spellings to one word form so names from different
        /// sources compare equal. Keys are uppercase and are applied after the name is uppercased.
        /// A value with a space becomes several words, as "CONROD" gives CONNECTING and ROD.
        /// </summary>
        private static readonly Dictionary<string, string> Spelled =
            new Dictionary<string, string>(StringComparer.Ordinal)
        {
            {"CON","CONNECTING"},{"CONN","CONNECTING"},{"CONROD","CONNECTING ROD"},
            {"BRG","BEARING"},{"BRNG","BEARING"},{"BEARNG","BEARING"},
            {"CRKSFT","CRANKSHAFT"},{"CRANK","CRANKSHAFT"},
            {"LUB","LUBE"},{"LUBRICATING","LUBE"},{"LUBRICATION","LUBE"},
            {"FLTR","FILTER"},{"FIL","FILTER"},{"FILT","FILTER"},
            {"ELEM","ELEMENT"},{"ELMT","ELEMENT"},
            {"GSK","GASKET"},{"GSKT","GASKET"},
            {"CPR","COMPRESSOR"},{"COMPR","COMPRESSOR"},{"TURBO","TURBOCHARGER"},
            {"SEPERATOR","SEPARATOR"},{"VLV","VALVE"},{"EXH","EXHAUST"},
            {"CYL","CYLINDER"},{"HSG","HOUSING"},{"ORING","O RING"},{"MANIF","MANIFOLD"},
            {"MNFLD","MANIFOLD"},{"INJ","INJECTOR"},{"PMP","PUMP"},{"SPRG","SPRING"},
            {"BRKT","BRACKET"},{"WTR","WATER"},{"ADAPTOR","ADAPTER"},{"ADPTR","ADAPTER"}
        };

        /// <summary>
        /// Size, filler and packaging words are dropped from Kind.Words; sizes are read separately
        /// by the Size regexes.
        /// </summary>
        private static readonly HashSet<string> Ignored = new HashSet<string>(StringComparer.Ordinal)
        {
            "STD","STANDARD","OS","US","OVERSIZE","OVERSIZED","UNDERSIZE","UNDERSIZED",
            "SIZE","MM","ASSY","ASSEMBLY","ASM","ASSEM","W","WITH","WITHOUT",
            "AND","OF","THE","FOR","IN","TO","A","AN","INC","INCL","INCLUDES",
            "NEW","GENUINE","OEM","ENGINE","ONLY"
        };

        // A set or a kit is a different thing from the part it is built from.
        private static readonly HashSet<string> GroupWords = new HashSet<string>(StringComparer.Ordinal)
        {
            "SET", "KIT"
        };

        /// <summary>
        /// A parsed part name used for comparing parts. Instances are cached and shared by KindOf,
        /// so changing one changes it for every later caller.
        /// </summary>
        public sealed class Kind
        {
            // "Connecting Rod" -> (CONNECTING,ROD); a size such as STD or OS goes to Size,
            // not to Words.
            public readonly List<string> Words = new List<string>();
            /// <summary>
            /// The last word of a name that looks cut off (20 or more characters, ending in a
            /// letter). It is kept only as a beginning that other words may complete.
            /// </summary>
            public string Prefix;
            /// <summary>
            /// "" when no size is stated, otherwise "STD", "OS", or "OS:" followed by the digits of
            /// the size value.
            /// </summary>
            public string Size = "";
            /// <summary>
            /// Set when the name contains SET or KIT, as a word or as the prefix.
            /// </summary>
            public bool Group;
            /// <summary>
            /// A name with neither words nor prefix carries nothing to compare and never matches in
            /// SameWords.
            /// </summary>
            public bool Empty { get { return Words.Count == 0 && Prefix == null; } }
        }

        /// <summary>
        /// Drops one trailing S from words longer than three letters that do not end in SS:
        /// "BEARINGS" gives "BEARING", while "GLASS" and "BUS" stay as they are.
        /// </summary>
        private static string Singular(string w)
        {
            return w.Length > 3 && w.EndsWith("S", StringComparison.Ordinal) && !w.EndsWith("SS", StringComparison.Ordinal)
                ? w.Substring(0, w.Length - 1) : w;
        }

        /// <summary>
        /// Empty and ignored words are skipped, and duplicates are added once.
        /// </summary>
        private static void AddWord(Kind k, string w)
        {
            if (w == "" || Ignored.Contains(w)) return;
            if (GroupWords.Contains(w)) k.Group = true;
            if (!k.Words.Contains(w)) k.Words.Add(w);
        }

        /// <summary>
        /// STD or STANDARD only when not joined to other letters, so a word that merely contains
        /// these letters does not count.
        /// </summary>
        private static readonly Regex SizeStd = new Regex(@"(?<![A-Z])(?:STD|STANDARD)(?![A-Z])");

        /// <summary>
        /// First branch: a 2–3 digit value in parentheses, with optional leading 0, point and MM,
        /// as "(.050)". Second branch: a bare decimal such as "0.25MM" not touching a word
        /// character or point. Group 1 or 2 holds the value.
        /// </summary>
        private static readonly Regex SizeValue = new Regex(
            @"\(\s*(0?\.?\d{2,3})\s*(?:MM)?\s*\)" +
            @"|(?<![\w.])(0?\.\d{2,3})\s*(?:MM)?(?![\w.])");
        /// <summary>
        /// Slashed and spelled forms of over- and undersize; bare OS or US count only when standing
        /// apart from letters and digits.
        /// </summary>
        private static readonly Regex SizeOver = new Regex(
            @"(?<![A-Z])(?:O/S|U/S|OVERSIZED?|UNDERSIZED?)(?![A-Z])" +
            @"|(?<![A-Z0-9])(?:OS|US)(?![A-Z0-9])");

        /// <summary>
        /// Cache of parsed names keyed by the raw name, ordinal; guarded by locking on itself.
        /// </summary>
        private static readonly Dictionary<string, Kind> kinds = new Dictionary<string, Kind>(StringComparer.Ordinal);
        /// <summary>
        /// An other-brand part naming more than this many families, counting the part's own, is
        /// treated as a set and not as a fit.
        /// </summary>
        public const int MaxFamiliesPerLink = 4;
        public const string PackBrand = "Cummins";
        public const int MaxShown = 12;
        public const int MaxVia = 3;
        public const int MaxOlder = 8;
        /// <summary>
        /// Time limit for the whole pack search, checked before each linked part.
        /// </summary>
        public const int PackBudgetMs = 250;
        /// <summary>
        /// Reader budget for each catalogue Step; the Reader's cache carries work over from one
        /// step to the next.
        /// </summary>
        public const int CatalogueBudgetMs = 45;
        /// <summary>
        /// Cores stop taking new members to expand once they hold 40; the last expansion can push a
        /// core past that size.
        /// </summary>
        private const int CoreLimit = 40;
        // Catalogue searching shares one person-visible budget per selected part, and the
        // remaining groups finish from an existing message loop. 8000 ms and 400 steps stop
        // rare pathological continuations without giving up in the middle of normal extras.
        public const int ContinueMs = 8000;
        public const int ContinueSteps = 400;

        /// <summary>
        /// Memoised ReadKind. The parse runs outside the lock, so two threads can parse the same
        /// name at once; both produce a Kind from the same text, and the later write stays.
        /// </summary>
        public static Kind KindOf(string name)
        {
            string key = name ?? "";
            Kind k;
            lock (kinds) if (kinds.TryGetValue(key, out k)) return k;
            k = ReadKind(key);
            lock (kinds)
            {
                // The whole cache is cleared at 100000 names to bound memory, rather than evicting
                // entries one by one.
                if (kinds.Count >= 100000) kinds.Clear();
                kinds[key] = k;
            }
            return k;
        }

        private static Kind ReadKind(string name)
        {
            Kind k = new Kind();
            // Null and blank names give an empty Kind with no size.
            string text = (name ?? "").Trim();
            if (text == "") return k;
            string upper = text.ToUpperInvariant();

            Match n = SizeValue.Match(upper);
            // Size precedence is STD, then a numeric value, then a bare over/undersize. "ROD BRG
            // 0.25MM" gives "0.25", then "025", then "25", so the size is OS:25. "(0.00)" trims to
            // nothing and becomes OS:0.
            if (SizeStd.IsMatch(upper)) k.Size = "STD";
            else if (n.Success)
            {
                string m = (n.Groups[1].Success ? n.Groups[1].Value : n.Groups[2].Value)
                    .Replace(".", "").TrimStart('0');
                k.Size = "OS:" + (m == "" ? "0" : m);
            }
            else if (SizeOver.IsMatch(upper)) k.Size = "OS";

            // O/S and U/S are removed, and W/O becomes WITHOUT, which is ignored. Otherwise the
            // split below would leave stray single-letter words.
            string line = Regex.Replace(upper, @"(?<![A-Z])(?:[OU]/S|W/O)(?![A-Z])",
                m => m.Value == "W/O" ? " WITHOUT " : " ");
            // Splits on anything that is not a letter or digit and drops empty tokens.
            List<string> all = Regex.Split(line, @"[^\p{L}\p{N}]+").Where(t => t != "").ToList();
            // A long name ending in a letter may have been cut at a field width, so its last word
            // is read as a prefix.
            bool numbered = text.Length >= 20 && char.IsLetter(text[text.Length - 1]);
            for (int i = 0; i < all.Count; i++)
            {
                string w = all[i];
                // Any token containing a digit, such as a number or size, is not a name word.
                if (w.Any(char.IsDigit) || Ignored.Contains(w)) continue;
                string expanded;
                if (Spelled.TryGetValue(w, out expanded))
                    foreach (string part in expanded.Split(' ')) AddWord(k, part);
                else if (i == all.Count - 1 && numbered)
                {
                    // A single-letter tail is dropped entirely instead of becoming a prefix.
                    if (w.Length >= 2)
                    {
                        k.Prefix = Singular(w);
                        if (GroupWords.Contains(k.Prefix)) k.Group = true;
                    }
                }
                else AddWord(k, Singular(w));
            }
            // A prefix that is already a whole word adds nothing and is cleared.
            if (k.Prefix != null && k.Words.Contains(k.Prefix)) k.Prefix = null;
            return k;
        }

        // A covers B when every word of A is present in B (or begins with B's prefix),
        // and A's prefix begins a word of B or shares its beginning with B's prefix.
        private static bool Covers(Kind a, Kind b)
        {
            // With a = CONNECTING, ROD and b = CONNECTING with prefix "RO", ROD is absent from b
            // but begins with "RO", so the word test passes.
            foreach (string w in a.Words)
                if (!b.Words.Contains(w)
                    && (b.Prefix == null || !w.StartsWith(b.Prefix, StringComparison.Ordinal)))
                    return false;
            // a's prefix passes if some word of b starts with it, or if one prefix starts the
            // other, as "BEAR" and "BEARI".
            if (a.Prefix != null
                && !b.Words.Any(w => w.StartsWith(a.Prefix, StringComparison.Ordinal))
                && (b.Prefix == null || (!a.Prefix.StartsWith(b.Prefix, StringComparison.Ordinal)
                    && !b.Prefix.StartsWith(a.Prefix, StringComparison.Ordinal))))
                return false;
            return true;
        }

        /// <summary>
        /// Coverage is required both ways, so extra words on either side break the match; empty
        /// kinds never match.
        /// </summary>
        public static bool SameWords(Kind a, Kind b)
        {
            return a != null && b != null && !a.Empty && !b.Empty && Covers(a, b) && Covers(b, a);
        }

        // An unstated size never conflicts; STD conflicts with any other size, a bare OS
        // with none.
        public static bool SizeConflict(string a, string b)
        {
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b) || a == b) return false;
            if (a == "STD" || b == "STD") return true;
            if (a == "OS" || b == "OS") return false; // STD still wins, checked above
            // For example, OS:25 and OS:50 conflict, while OS and OS:25 do not.
            return true; // two different OS:<n>
        }

        /// <summary>
        /// Sets conflict only when no pair across them agrees; an empty set never conflicts. {STD,
        /// OS:25} against {OS:25} agrees through OS:25.
        /// </summary>
        private static bool SizesConflict(ICollection<string> a, ICollection<string> b)
        {
            if (a.Count == 0 || b.Count == 0) return false;
            return !a.Any(x => b.Any(y => !SizeConflict(x, y)));
        }

        /// <summary>
        /// A single size; an empty one means unstated and never conflicts.
        /// </summary>
        private static bool SizesConflict(string a, ICollection<string> b)
        {
            return !string.IsNullOrEmpty(a) && SizesConflict(new[] { a }, b);
        }

        /// <summary>
        /// Specificity: the number of words plus one for a prefix. It picks the most specific names
        /// in Look and the fallback name in FamilyName.
        /// </summary>
        private static int Weight(Kind k)
        {
            return k.Words.Count + (k.Prefix != null ? 1 : 0);
        }

        // Two looks are one item when their categories overlap, each one's most specific
        // name holds in the other, and their sizes agree.
        private static bool Alike(Look a, Look b)
        {
            bool kinds = a.Kinds.Count > 0 && b.Kinds.Count > 0;
            bool cats = a.Cats.Count > 0 && b.Cats.Count > 0;
            // At least one kind of evidence must be on both sides. Categories, when both sides
            // have them, must share one.
            if (!kinds && !cats) return false;
            if (cats && !a.Cats.Overlaps(b.Cats)) return false;
            if (kinds)
            {
                // Each side's most specific names must match some name of the other side, so a
                // generic "FILTER" cannot stand for "FILTER ELEMENT".
                if (!a.Specific.Any(x => b.Kinds.Any(y => SameWords(x, y)))
                    || !b.Specific.Any(y => a.Kinds.Any(x => SameWords(x, y))))
                    return false;
            }
            return !SizesConflict(a.Sizes, b.Sizes);
        }

        private static bool LinkFits(Kind link, Look look)
        {
            // A link part whose name says nothing does not filter.
            if (link.Empty) return true;
            // A set-named link is refused for a family with no names. Otherwise its set flag must
            // agree with the family's, unless the family mixes both, where Group is null.
            if (look.Kinds.Count == 0) { if (link.Group) return false; }
            else if (look.Group.HasValue && look.Group.Value != link.Group) return false;
            return !SizesConflict(link.Size, look.Sizes);
        }

        // A family's name: the first one, unless it ends in a cut-off word that another
        // member spells out; then the first whole name that says at least as much.
        internal static string FamilyName(IList<string> names)
        {
            // Blank names are dropped and the rest are trimmed; with nothing left the name is
            // empty.
            List<string> list = (names ?? new string[0]).Where(n => !string.IsNullOrWhiteSpace(n))
                .Select(n => n.Trim()).ToList();
            if (list.Count == 0) return "";
            List<List<string>> words = list.Select(n =>
                Regex.Split(n.ToUpperInvariant(), @"[^\p{L}]+").Where(w => w != "").ToList()).ToList();
            // A name counts as cut off when it is long, ends in a letter, and its last word is the
            // start of a longer word in another name, as "…CONNECTING R" beside "ROD".
            Func<int, bool> stub = i =>
            {
                string name = list[i];
                if (name.Length < 20 || !char.IsLetter(name[name.Length - 1])
                    || words[i].Count == 0) return false;
                string last = words[i][words[i].Count - 1];
                for (int j = 0; j < words.Count; j++)
                    if (j != i && words[j].Any(w => w.Length > last.Length
                        && w.StartsWith(last, StringComparison.Ordinal))) return true;
                return false;
            };
            // Example: the first name ends in a cut-off word, and a later whole name has at least
            // the first's weight, so the later name is used; otherwise the first name stays.
            if (!stub(0)) return list[0];
            int weight = Weight(KindOf(list[0]));
            for (int i = 1; i < list.Count; i++)
                if (!stub(i) && Weight(KindOf(list[i])) >= weight) return list[i];
            return list[0];
        }

        /// <summary>
        /// Breadth-first over records sharing a number and links whose relation code is 'R'. Values
        /// from Links are halved to index LRel, and Other gives the far record.
        /// </summary>
        private static HashSet<int> PackCore(Data d, int part)
        {
            List<int> same = d.SameNumber(part);
            HashSet<int> core = new HashSet<int>(same);
            Queue<int> queue = new Queue<int>(same);
            while (queue.Count > 0 && core.Count < CoreLimit)
            {
                int p = queue.Dequeue();
                foreach (int l in d.Links(p))
                {
                    if (d.LRel[l / 2] != 'R') continue;
                    foreach (int m in d.SameNumber(d.Other(l, p)))
                        if (core.Add(m)) queue.Enqueue(m);
                }
            }
            return core;
        }

        private static Look PackLook(Data d, IEnumerable<int> core, string brand)
        {
            Look look = new Look();
            // Visited in index order so names and categories are added in a fixed order. Only
            // records of the brand count, and a category is read only when PCat holds a valid
            // index into CatCode.
            foreach (int p in core.OrderBy(m => m))
            {
                if (d.Brand[p] != brand) continue;
                look.Name(d.Name[p]);
                if (d.PCat != null && p < d.PCat.Length && d.PCat[p] >= 0 && d.PCat[p] < d.CatCode.Length)
                    look.Category(d.CatCode[d.PCat[p]]);
            }
            return look;
        }

        /// <summary>
        /// True if the record, or any record sharing its number, is of the brand.
        /// </summary>
        private static bool OfBrand(Data d, int p, string brand)
        {
            if (d.Brand[p] == brand) return true;
            foreach (int m in d.SameNumber(p))
                if (d.Brand[m] == brand) return true;
            return false;
        }

        // "NSN" is a stock number that carries no part of its own, and a brand that is
        // not sold is no answer either.
        private static bool PackLinking(Data d, int o, string brand)
        {
            string b = d.Brand[o];
            return b != "NSN" && !PartsListXref.NotSellable.Contains(b) && !OfBrand(d, o, brand);
        }

        /// <summary>
        /// Takes a link index as stored in LRel, not a value from Links, which callers halve first.
        /// </summary>
        private static bool CatalogueSameAs(Data d, int link)
        {
            return d.LRel[link] == 'S' && !d.IsIdentificationLink(link);
        }

        /// <summary>
        /// Packs the value and its length into one long, so numbers of different length never
        /// compare equal. "3912345" gives 3912345 × 100 + 7 = 391234507. Returns -1 unless the
        /// cleaned number is 5 to 15 digits; 15 digits × 100 still fits a long.
        /// </summary>
        private static long Digits(string number)
        {
            string clean = Data.Clean(number);
            long value;
            if (clean.Length < 5 || clean.Length > 15 || !clean.All(c => c >= '0' && c <= '9')
                || !long.TryParse(clean, out value)) return -1;
            return value * 100 + clean.Length;
        }

        // Numbers of the same length a few apart in different families are variants of one
        // range, not one item fitting several.
        private static bool Variants(List<List<string>> familyNumbers)
        {
            List<List<long>> numbers = familyNumbers
                .Select(f => f.Select(n => Digits(n)).Where(v => v >= 0).Distinct().ToList()).ToList();
            for (int i = 0; i < numbers.Count; i++)
                for (int j = i + 1; j < numbers.Count; j++)
                    foreach (long a in numbers[i])
                        foreach (long b in numbers[j])
                            if (a % 100 == b % 100 && a != b && Math.Abs(a / 100 - b / 100) <= 10)
                                return true;
            return false;
        }

        /// <summary>
        /// True when the record sits on the LA side of a 'K' link.
        /// </summary>
        private static bool PackKit(Data d, int o)
        {
            foreach (int l in d.Links(o))
                if (d.LRel[l / 2] == 'K' && d.LA[l / 2] == o) return true;
            return false;
        }

        public static Result ForPack(Data d, int part, Data.Xref x)
        {
            // Runs with the default pack time limit and family cap.
            return ForPack(d, part, x, PackBudgetMs, MaxFamiliesPerLink);
        }

        public static Result ForPack(Data d, int part, Data.Xref x, int budgetMs, int maxFamiliesPerLink)
        {
            Result r = new Result();
            // Missing data or a part index out of range gives an empty result with no brand.
            if (d == null || d.Brand == null || d.LinkHead == null || part < 0 || part >= d.Brand.Length) return r;
            // The analysis is computed here when the caller has none; its Main record decides the
            // brand.
            if (x == null) x = d.Analyze(part);
            string brand = d.Brand[x.Main];
            r.Brand = brand;
            // Only PackBrand parts are searched; others return an empty result that still carries
            // their brand.
            if (brand != PackBrand) return r;
            Stopwatch watch = Stopwatch.StartNew();
            HashSet<int> own = x.Core;
            Dictionary<int, HashSet<int>> cores = new Dictionary<int, HashSet<int>>();
            foreach (int p in own) cores[p] = own;
            // Memoised cores. Every member maps to the same set object, so the families list below
            // compares cores by reference, and each core has one key.
            Func<int, HashSet<int>> coreOf = p =>
            {
                HashSet<int> c;
                if (cores.TryGetValue(p, out c)) return c;
                c = PackCore(d, p);
                foreach (int m in c) if (!cores.ContainsKey(m)) cores[m] = c;
                cores[p] = c;
                return c;
            };
            // Own and directly linked same-brand cores are already in the part's listing; families
            // touching them are never offered.
            HashSet<int> reached = new HashSet<int>(own);
            foreach (int p in own)
                foreach (int l in d.Links(p))
                {
                    int o = d.Other(l, p);
                    if (!reached.Contains(o) && OfBrand(d, o, brand)) reached.UnionWith(coreOf(o));
                }
            Look look = PackLook(d, own, brand);
            Dictionary<int, PackAcc> found = new Dictionary<int, PackAcc>();
            HashSet<int> refused = new HashSet<int>();
            // Sorted by brand and number so the work done within the time limit, and its outcome,
            // do not depend on dictionary order.
            foreach (int t in x.Eq.Keys.OrderBy(k => d.Brand[k], StringComparer.Ordinal)
                .ThenBy(k => d.Number[k], StringComparer.Ordinal))
            {
                // Checked before each linked part; when time runs out, what was found so far is
                // still ranked and returned.
                if (watch.ElapsedMilliseconds > budgetMs) { r.Stopped = true; break; }
                if (!PackLinking(d, t, brand)) continue;
                // The part needs at least one catalogue same-as link among its equivalence links.
                if (!x.Eq[t].Any(i => CatalogueSameAs(d, i))) continue;
                if (PackKit(d, t)) { r.Sets.Add(d.Brand[t] + " " + d.Number[t]); continue; }
                Kind kind = KindOf(d.Name[t]);
                if (!LinkFits(kind, look)) continue;
                // The own core is counted first, so with MaxFamiliesPerLink 4 a part may reach at
                // most three other families.
                List<HashSet<int>> families = new List<HashSet<int>> { own };
                List<int> ends = new List<int>();
                bool tooMany = false;
                foreach (int l in d.Links(t))
                {
                    if (!CatalogueSameAs(d, l / 2)) continue;
                    int o = d.Other(l, t);
                    if (!OfBrand(d, o, brand)) continue;
                    HashSet<int> family = coreOf(o);
                    if (!families.Contains(family))
                    {
                        families.Add(family);
                        if (families.Count > maxFamiliesPerLink) { tooMany = true; break; }
                    }
                    // Same-brand ends outside the own core become candidate families.
                    if (!own.Contains(o) && !ends.Contains(o)) ends.Add(o);
                }
                // Too many families, or numbers that look like a range of variants, mark the
                // linking part as a set instead of a fit.
                if (tooMany || Variants(families.Select(f => f.Where(m => d.Brand[m] == brand)
                    .Select(m => d.Number[m]).ToList()).ToList()))
                {
                    r.Sets.Add(d.Brand[t] + " " + d.Number[t]);
                    continue;
                }
                foreach (int e in ends)
                {
                    HashSet<int> core = coreOf(e);
                    // The smallest record index identifies the core.
                    int key = core.Min();
                    // Cores already refused by Alike, or touching the part's own listing, are
                    // skipped.
                    if (refused.Contains(key) || core.Overlaps(reached)) continue;
                    PackAcc acc;
                    if (!found.TryGetValue(key, out acc))
                    {
                        Look other = PackLook(d, core, brand);
                        // Alike is decided once per core; a refusal is remembered under the key.
                        if (!Alike(look, other)) { refused.Add(key); continue; }
                        acc = new PackAcc { Core = core, Look = other, First = e };
                        found[key] = acc;
                    }
                    // A linking part is counted only when its own name fits this family's look
                    // too, and only once.
                    if (LinkFits(kind, acc.Look) && !acc.Via.Contains(t)) acc.Via.Add(t);
                }
            }
            // Ranked by how many parts link to the family, then by the family's newest number.
            List<KeyValuePair<PackAcc, int>> ranked = found.Values.Where(a => a.Via.Count > 0)
                .Select(a => new KeyValuePair<PackAcc, int>(a, PackNewest(d, a, brand)))
                .OrderByDescending(p => p.Key.Via.Count)
                .ThenBy(p => d.Number[p.Value], StringComparer.Ordinal).ToList();
            r.More = Math.Max(0, ranked.Count - MaxShown);
            r.Families = ranked.Take(MaxShown).Select(p => PackFamily(d, p.Key, brand, p.Value)).ToList();
            return r;
        }

        /// <summary>
        /// Looks for a record of the brand first at Latest(First), then at First. A record of
        /// another brand is matched through an equal Norm inside the core. The fallback is the
        /// core's lowest-index record of the brand.
        /// </summary>
        private static int PackNewest(Data d, PackAcc acc, string brand)
        {
            HashSet<int> core = acc.Core;
            int newest = -1;
            foreach (int e in new[] { d.Latest(acc.First), acc.First })
            {
                if (newest >= 0 || !core.Contains(e)) continue;
                if (d.Brand[e] == brand) newest = e;
                else
                    foreach (int m in core.OrderBy(i => i))
                        if (d.Brand[m] == brand && d.Norm[m] == d.Norm[e]) { newest = m; break; }
            }
            if (newest < 0) newest = core.Where(i => d.Brand[i] == brand).OrderBy(i => i).First();
            return newest;
        }

        /// <summary>
        /// Breadth-first distances from the newest number over 'R' links inside the core. Numbers
        /// are then listed nearest first, with unreached records last, and ties ordered by number.
        /// </summary>
        private static Family PackFamily(Data d, PackAcc acc, string brand, int newest)
        {
            HashSet<int> core = acc.Core;
            Dictionary<int, int> dist = new Dictionary<int, int>();
            Queue<int> queue = new Queue<int>();
            foreach (int m in d.SameNumber(newest))
                if (core.Contains(m) && !dist.ContainsKey(m)) { dist[m] = 0; queue.Enqueue(m); }
            while (queue.Count > 0)
            {
                int p = queue.Dequeue();
                foreach (int l in d.Links(p))
                {
                    if (d.LRel[l / 2] != 'R') continue;
                    foreach (int m in d.SameNumber(d.Other(l, p)))
                        if (core.Contains(m) && !dist.ContainsKey(m)) { dist[m] = dist[p] + 1; queue.Enqueue(m); }
                }
            }
            Family f = new Family();
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            f.Numbers.Add(d.Number[newest]);
            seen.Add(Data.Clean(d.Number[newest]));
            List<int> members = core.Where(i => d.Brand[i] == brand)
                .OrderBy(i => dist.ContainsKey(i) ? dist[i] : 999)
                .ThenBy(i => d.Number[i], StringComparer.Ordinal).ToList();
            foreach (int m in members)
                if (seen.Add(Data.Clean(d.Number[m]))) f.Numbers.Add(d.Number[m]);
            List<string> names = new List<string> { d.Name[newest] };
            names.AddRange(members.Where(i => i != newest).Select(i => d.Name[i]));
            // The newest record's name goes first, so it is the name used unless it looks cut off.
            f.Name = d.TrName(FamilyName(names));
            f.Via = acc.Via.Select(o => d.Brand[o] + " " + d.Number[o]).Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(v => v, StringComparer.OrdinalIgnoreCase).ToList();
            return f;
        }

        private static bool SameAsKind(string kind)
        {
            return kind == "supplier_equivalent" || kind == "source_cross_reference" || kind == "same_as";
        }

        /// <summary>
        /// A relation with no evidence counts as a candidate.
        /// </summary>
        private static bool CandidateLink(CatalogRelation r)
        {
            return r.Kind == "candidate" || r.Evidence == null || r.Evidence.Candidate;
        }

        /// <summary>
        /// A part is a candidate by flag or status, or when all its evidence is candidate. Null
        /// entries count as candidate, and empty evidence does not.
        /// </summary>
        private static bool CandidatePart(CatalogPart p)
        {
            if (p.UnvalidatedNumber || string.Equals(p.Status, "candidate", StringComparison.OrdinalIgnoreCase)) return true;
            return p.Evidence != null && p.Evidence.Count > 0 && p.Evidence.All(e => e == null || e.Candidate);
        }

        private static string OtherEnd(CatalogRelation r, string id)
        {
            return r.FromId == id ? r.ToId : r.FromId;
        }

        /// <summary>
        /// Grows a core over replaced_by relations to parts of the same brand. Without chains, a
        /// core is the part alone. Any read may throw Late.
        /// </summary>
        private static HashSet<string> CatalogueCore(Reader read, string id, Func<string, bool> sameBrand, bool chains)
        {
            HashSet<string> core = new HashSet<string>(StringComparer.Ordinal) { id };
            if (!chains) return core;
            Queue<string> queue = new Queue<string>();
            queue.Enqueue(id);
            while (queue.Count > 0 && core.Count < CoreLimit)
            {
                string from = queue.Dequeue();
                foreach (CatalogRelation rel in read.Chain(from))
                {
                    if (rel.Kind != "replaced_by") continue;
                    string other = OtherEnd(rel, from);
                    if (core.Contains(other)) continue;
                    CatalogPart p = read.Get(other);
                    if (p != null && sameBrand(p.Brand))
                    {
                        core.Add(other);
                        queue.Enqueue(other);
                    }
                }
            }
            return core;
        }

        private static Look CatalogueLook(Reader read, IEnumerable<string> core, Func<string, bool> sameBrand)
        {
            Look look = new Look();
            // Visited in ordinal id order so the look is built the same way on every step.
            foreach (string id in core.OrderBy(i => i, StringComparer.Ordinal))
            {
                CatalogPart p = read.Get(id);
                if (p == null || !sameBrand(p.Brand)) continue;
                look.Name(p.Name);
                look.Category(p.Category);
            }
            return look;
        }

        public static Result ForCatalogue(UnifiedPartCatalog catalog, CatalogPart part, bool includeCandidates)
        {
            return ForCatalogue(catalog, part, includeCandidates, CatalogueBudgetMs, null);
        }

        public static Result ForCatalogue(UnifiedPartCatalog catalog, CatalogPart part, bool includeCandidates, int budgetMs, List<CatalogRelation> known)
        {
            // One step with the given budget; the result may be stopped.
            return new CatalogueSearch(catalog, part, includeCandidates, known).Step(budgetMs);
        }

        /// <summary>
        /// Runs the whole search from the start on every step. The Reader keeps its cache between
        /// steps, so each step spends its budget only on reads not yet done and gets further.
        /// </summary>
        private static Result Compute(CatalogueSearch search, int budgetMs)
        {
            Result r = new Result();
            UnifiedPartCatalog catalog = search.Catalog;
            CatalogPart part = search.Part;
            bool candidates = search.IncludeCandidates;
            if (catalog == null || part == null || string.IsNullOrEmpty(part.Id) || string.IsNullOrEmpty(part.Brand)) return r;
            string brand = part.Brand;
            r.Brand = brand;
            // For a Volvo brand, any Volvo brand counts as the part's own make when marking
            // reached numbers, but families must match the exact brand.
            bool volvo = VolvoCatalog.IsVolvoBrand(brand);
            Func<string, bool> sameBrand = b => string.Equals(b, brand, StringComparison.Ordinal);
            Func<string, bool> ownMake = b => sameBrand(b) || volvo && VolvoCatalog.IsVolvoBrand(b);
            Reader read = search.Read;
            bool chains = read.Chains;
            // Restarts the budget clock for this step.
            read.Limit(budgetMs);
            Dictionary<string, HashSet<string>> cores = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
            Func<string, HashSet<string>> coreOf = id =>
            {
                HashSet<string> c;
                if (cores.TryGetValue(id, out c)) return c;
                c = CatalogueCore(read, id, sameBrand, chains);
                foreach (string m in c) if (!cores.ContainsKey(m)) cores[m] = c;
                cores[id] = c;
                return c;
            };
            List<KeyValuePair<CatalogRelation, CatalogPart>> links = new List<KeyValuePair<CatalogRelation, CatalogPart>>();
            HashSet<string> own, reached;
            Look look;
            // Running out of time while gathering the part's own core and links gives an empty
            // stopped result.
            try
            {
                own = coreOf(part.Id);
                foreach (string member in own) cores[member] = own;
                reached = new HashSet<string>(own, StringComparer.Ordinal);
                foreach (string member in own.OrderBy(i => i, StringComparer.Ordinal))
                    foreach (CatalogRelation rel in read.Relations(member))
                    {
                        string other = OtherEnd(rel, member);
                        if (own.Contains(other)) continue;
                        CatalogPart o = read.Get(other);
                        if (o == null) continue;
                        // Own-make neighbours and their cores are marked as reached. Other-brand
                        // parts joined by a same-as relation become links, with candidate
                        // relations only when candidates are included.
                        if (ownMake(o.Brand))
                        {
                            if (!reached.Contains(other))
                            {
                                reached.Add(other);
                                reached.UnionWith(coreOf(other));
                            }
                        }
                        else if (SameAsKind(rel.Kind) && rel.Kind != "candidate"
                            && (candidates || !CandidateLink(rel)))
                            links.Add(new KeyValuePair<CatalogRelation, CatalogPart>(rel, o));
                    }
                look = CatalogueLook(read, own, sameBrand);
            }
            catch (Late) { r.Stopped = true; return r; }

            Dictionary<string, CatalogueAcc> found = new Dictionary<string, CatalogueAcc>(StringComparer.Ordinal);
            HashSet<string> refused = new HashSet<string>(StringComparer.Ordinal);
            HashSet<string> tried = new HashSet<string>(StringComparer.Ordinal);
            // Ordered by brand and number so steps that stop early stop at the same place.
            foreach (KeyValuePair<CatalogRelation, CatalogPart> link in links
                .OrderBy(p => p.Value.Brand, StringComparer.Ordinal)
                .ThenBy(p => p.Value.NumberKey, StringComparer.Ordinal))
            {
                CatalogPart o = link.Value;
                // Each other-brand part is handled once, though several relations may name it.
                if (!tried.Add(o.Id) || o.UnvalidatedNumber || o.Brand == "NSN"
                    || PartsListXref.NotSellable.Contains(o.Brand)) continue;
                if (!candidates && CandidatePart(o)) continue;
                Kind kind = KindOf(o.Name);
                if (!LinkFits(kind, look)) continue;
                // Validated when at least one of its relations is not a candidate and the part
                // itself is not one.
                bool validated = links.Where(p => p.Value.Id == o.Id).Any(p => !CandidateLink(p.Key)) && !CandidatePart(o);
                List<HashSet<string>> families = new List<HashSet<string>> { own };
                List<KeyValuePair<string, bool>> ends = new List<KeyValuePair<string, bool>>();
                bool tooMany = false, kit;
                try
                {
                    List<KeyValuePair<string, bool>> sides = read.Ends(o, candidates, out kit);
                    if (!kit)
                    {
                        foreach (KeyValuePair<string, bool> side in sides)
                        {
                            string id = side.Key;
                            CatalogPart match = read.Get(id);
                            if (match == null || !sameBrand(match.Brand)) continue;
                            // An end is a candidate when its relation was; a part not reached
                            // through anchors is also checked for candidate evidence.
                            bool candidate = side.Value || !read.Checked(id) && CandidatePart(match);
                            if (!candidates && candidate) continue;
                            HashSet<string> family = coreOf(id);
                            if (!families.Contains(family))
                            {
                                families.Add(family);
                                if (families.Count > MaxFamiliesPerLink) { tooMany = true; break; }
                            }
                            if (!own.Contains(id)) ends.Add(new KeyValuePair<string, bool>(id, validated && !candidate));
                        }
                        // Reads every member while still inside the try. The Variants check and
                        // the family looks below then read only from the cache and cannot throw
                        // Late outside it.
                        if (!tooMany)
                            foreach (HashSet<string> family in families)
                                foreach (string member in family) read.Get(member);
                    }
                }
                catch (Late) { r.Stopped = true; break; }
                // Kit and too-many parts are tested first, so Variants only runs after the members
                // were read.
                if (kit || tooMany || Variants(families.Select(f => f.Select(i => read.Get(i))
                    .Where(q => q != null && sameBrand(q.Brand)).Select(q => q.DisplayNumber).ToList()).ToList()))
                {
                    r.Sets.Add(o.Brand + " " + o.DisplayNumber);
                    continue;
                }
                foreach (KeyValuePair<string, bool> end in ends)
                {
                    // These cores were built inside the try above, so coreOf returns them from its
                    // cache.
                    HashSet<string> core = coreOf(end.Key);
                    string key = core.OrderBy(i => i, StringComparer.Ordinal).First();
                    if (refused.Contains(key) || core.Overlaps(reached)) continue;
                    CatalogueAcc acc;
                    if (!found.TryGetValue(key, out acc))
                    {
                        Look other = CatalogueLook(read, core, sameBrand);
                        if (!Alike(look, other)) { refused.Add(key); continue; }
                        acc = new CatalogueAcc { Core = core, Look = other, First = end.Key };
                        found[key] = acc;
                    }
                    if (!LinkFits(kind, acc.Look)) continue;
                    string via = o.Brand + " " + o.DisplayNumber;
                    if (!acc.Via.Contains(via)) acc.Via.Add(via);
                    // One validated end is enough to mark the family verified.
                    if (end.Value) acc.Verified = true;
                }
            }
            // The ranking below reads without a limit, so a result is built even after the budget
            // ran out.
            read.Unlimited();
            List<KeyValuePair<CatalogueAcc, string>> ranked = found.Values.Where(a => a.Via.Count > 0)
                .Select(a => new KeyValuePair<CatalogueAcc, string>(a, CatalogueNewest(read, a, chains)))
                .OrderByDescending(p => p.Key.Via.Count)
                .ThenBy(p =>
                {
                    CatalogPart n = read.Get(p.Value);
                    return n != null ? n.DisplayNumber : "";
                }, StringComparer.Ordinal).ToList();
            r.More = Math.Max(0, ranked.Count - MaxShown);
            r.Families = ranked.Take(MaxShown).Select(p => CatalogueFamily(read, p.Key, sameBrand, p.Value)).ToList();
            return r;
        }

        /// <summary>
        /// Follows replaced_by forward from the first end, inside the core and for at most MaxShown
        /// steps, taking the lowest id when several follow. Without chains, the first end stays.
        /// </summary>
        private static string CatalogueNewest(Reader read, CatalogueAcc acc, bool chains)
        {
            string newest = acc.First;
            if (!chains) return newest;
            HashSet<string> walked = new HashSet<string>(StringComparer.Ordinal) { newest };
            for (int i = 0; i < MaxShown; i++)
            {
                string next = read.Chain(newest)
                    .Where(r => r.Kind == "replaced_by" && r.FromId == newest
                        && acc.Core.Contains(r.ToId) && !walked.Contains(r.ToId))
                    .Select(r => r.ToId).OrderBy(id => id, StringComparer.Ordinal).FirstOrDefault();
                if (next == null) break;
                walked.Add(next);
                newest = next;
            }
            return newest;
        }

        /// <summary>
        /// Distances are taken over replaced_by in both directions from the newest part. Numbers
        /// are listed nearest first, with unreached parts last. Parts are deduplicated by id, not
        /// by number.
        /// </summary>
        private static Family CatalogueFamily(Reader read, CatalogueAcc acc, Func<string, bool> sameBrand, string newest)
        {
            HashSet<string> core = acc.Core;
            Dictionary<string, int> dist = new Dictionary<string, int>(StringComparer.Ordinal) { { newest, 0 } };
            Queue<string> queue = new Queue<string>();
            queue.Enqueue(newest);
            // A single-member core needs no walk.
            while (queue.Count > 0 && core.Count > 1)
            {
                string from = queue.Dequeue();
                foreach (CatalogRelation rel in read.Chain(from))
                {
                    if (rel.Kind != "replaced_by") continue;
                    string other = OtherEnd(rel, from);
                    if (core.Contains(other) && !dist.ContainsKey(other))
                    {
                        dist[other] = dist[from] + 1;
                        queue.Enqueue(other);
                    }
                }
            }
            Family f = new Family();
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            List<string> names = new List<string>();
            CatalogPart first = read.Get(newest);
            if (first != null)
            {
                f.Numbers.Add(first.DisplayNumber);
                seen.Add(first.Id);
                names.Add(first.Name);
            }
            foreach (string id in core.OrderBy(i => dist.ContainsKey(i) ? dist[i] : 999)
                .ThenBy(i => i, StringComparer.Ordinal))
            {
                if (seen.Contains(id)) continue;
                CatalogPart p = read.Get(id);
                if (p == null || !sameBrand(p.Brand)) continue;
                seen.Add(id);
                f.Numbers.Add(p.DisplayNumber);
                names.Add(p.Name);
            }
            f.Name = FamilyName(names);
            f.Via = acc.Via.OrderBy(v => v, StringComparer.OrdinalIgnoreCase).ToList();
            // A family with no validated end is marked unverified.
            f.Unverified = !acc.Verified;
            return f;
        }

        public static void AppendPack(System.Text.StringBuilder sb, Data d, int part, Data.Xref x)
        {
            AppendPack(sb, d, part, x, null);
        }

        // "Also fits" is a lead only, so a failure writes the log and leaves the rest of
        // the answer intact.
        internal static void AppendPack(System.Text.StringBuilder sb, Data d, int part, Data.Xref x, Action<Result> observe)
        {
            Result r;
            try { r = ForPack(d, part, x); }
            catch (Exception e) { if (e is UnauthorizedAccessException) throw; ErrorLog.Write(e, "Also fits"); return; }
            if (observe != null) observe(r);
            Append(sb, r);
        }

        public static CatalogueSearch AppendCatalogue(StringBuilder sb, UnifiedPartCatalog catalog, CatalogPart part, bool includeCandidates)
        {
            return AppendCatalogue(sb, catalog, part, includeCandidates, null);
        }

        public static CatalogueSearch AppendCatalogue(StringBuilder sb, UnifiedPartCatalog catalog, CatalogPart part, bool includeCandidates, List<CatalogRelation> known)
        {
            return AppendCatalogue(sb, catalog, part, includeCandidates, known, null);
        }

        /// <summary>
        /// Returns the search only when it was cut short and written into sb, so the caller can
        /// pass it to Continue. In every other case it returns null.
        /// </summary>
        internal static CatalogueSearch AppendCatalogue(StringBuilder sb, UnifiedPartCatalog catalog, CatalogPart part, bool includeCandidates, List<CatalogRelation> known, Action<Result> observe)
        {
            CatalogueSearch search;
            Result r;
            try { search = new CatalogueSearch(catalog, part, includeCandidates, known); r = search.Step(CatalogueBudgetMs); }
            catch (Exception e) { if (e is UnauthorizedAccessException) throw; ErrorLog.Write(e, "Also fits"); return null; }
            // With no builder, the result is computed but nothing is shown or returned.
            if (sb == null) return null;
            if (observe != null) observe(r);
            int start = sb.Length;
            Append(sb, r, r.Stopped);
            if (!r.Stopped) return null;
            search.DetailsChanged = observe;
            // Shown is the exact text appended for this section; Continue and Replace look for it
            // in the box.
            search.Shown = sb.ToString(start, sb.Length - start);
            return search;
        }

        /// <summary>
        /// Everything known about one core: parsed names, stated sizes and categories, merged over
        /// its members.
        /// </summary>
        private sealed class Look
        {
            internal readonly List<Kind> Kinds = new List<Kind>();
            internal readonly HashSet<string> Names = new HashSet<string>(StringComparer.Ordinal);
            internal readonly HashSet<string> Sizes = new HashSet<string>(StringComparer.Ordinal);
            internal readonly HashSet<string> Cats = new HashSet<string>(StringComparer.Ordinal);

            internal void Name(string name)
            {
                // Names are deduplicated after trimming and uppercasing. Names that parse to an
                // empty Kind add nothing.
                if (string.IsNullOrWhiteSpace(name) || !Names.Add(name.Trim().ToUpperInvariant())) return;
                Kind k = KindOf(name);
                if (k.Empty) return;
                Kinds.Add(k);
                if (k.Size != "") Sizes.Add(k.Size);
            }

            internal void Category(string category)
            {
                // Blank and "other" categories carry no information and are not kept.
                string c = (category ?? "").Trim().ToLowerInvariant();
                if (c != "" && c != "other") Cats.Add(c);
            }

            /// <summary>
            /// True or false only when every name agrees; null when there are no names or they are
            /// mixed.
            /// </summary>
            internal bool? Group
            {
                get
                {
                    if (Kinds.Count == 0) return null;
                    if (Kinds.All(k => k.Group)) return true;
                    if (Kinds.All(k => !k.Group)) return false;
                    return null;
                }
            }

            /// <summary>
            /// The names of highest weight. Max needs at least one name, so this is read only after
            /// Kinds is known to be non-empty.
            /// </summary>
            internal IEnumerable<Kind> Specific
            {
                get
                {
                    int most = Kinds.Max(k => Weight(k));
                    return Kinds.Where(k => Weight(k) == most);
                }
            }
        }

        /// <summary>
        /// A pack family being collected: its core, look, the first end that reached it, and the
        /// indices of the linking records.
        /// </summary>
        private sealed class PackAcc
        {
            internal HashSet<int> Core;
            internal Look Look;
            internal int First;
            internal readonly List<int> Via = new List<int>();
        }

        // Reads the catalogue through a cache, giving up with Late once the budget is spent.
        internal sealed class Reader
        {
            private readonly UnifiedPartCatalog catalog;
            /// <summary>
            /// Counts reads that went past the cache.
            /// </summary>
            internal int Reads;
            private readonly Dictionary<string, CatalogPart> parts = new Dictionary<string, CatalogPart>(StringComparer.Ordinal);
            private readonly Dictionary<string, List<CatalogRelation>> relations = new Dictionary<string, List<CatalogRelation>>(StringComparer.Ordinal);
            private readonly Dictionary<string, List<CatalogRelation>> legacy = new Dictionary<string, List<CatalogRelation>>(StringComparer.Ordinal);
            private readonly Dictionary<string, List<CatalogRelation>> provided = new Dictionary<string, List<CatalogRelation>>(StringComparer.Ordinal);
            private readonly Dictionary<string, List<CatalogPart>> anchors = new Dictionary<string, List<CatalogPart>>(StringComparer.Ordinal);
            private readonly HashSet<string> anchored = new HashSet<string>(StringComparer.Ordinal);
            private readonly Stopwatch watch = new Stopwatch();
            /// <summary>
            /// -1 means no limit; Limit sets a non-negative budget.
            /// </summary>
            private int budget = -1;
            /// <summary>
            /// Shared empty list returned when chains are off; callers only read it.
            /// </summary>
            private static readonly List<CatalogRelation> None = new List<CatalogRelation>();

            internal Reader(UnifiedPartCatalog catalog)
            {
                this.catalog = catalog;
            }

            internal void Limit(int budgetMs)
            {
                budget = Math.Max(0, budgetMs);
                watch.Reset();
                watch.Start();
            }

            internal void Unlimited()
            {
                budget = -1;
            }

            /// <summary>
            /// Checked before every uncached read, so a step stops at the first read after its time
            /// runs out; Reads counts only reads that went ahead.
            /// </summary>
            private void Spend()
            {
                if (budget >= 0 && watch.ElapsedMilliseconds > budget) throw new Late();
                Reads++;
            }

            internal CatalogPart Get(string id)
            {
                CatalogPart p;
                // A null id is cached under "" with a null part without reading the catalogue.
                if (!parts.TryGetValue(id ?? "", out p))
                {
                    if (id != null)
                    {
                        Spend();
                        p = catalog.Get(id);
                    }
                    parts[id ?? ""] = p;
                }
                return p;
            }

            internal List<CatalogRelation> Relations(string id)
            {
                List<CatalogRelation> rows;
                if (!relations.TryGetValue(id, out rows))
                {
                    Spend();
                    // A null answer is stored as an empty list, so the same id is not read again.
                    rows = catalog.Relations(id) ?? new List<CatalogRelation>();
                    relations[id] = rows;
                }
                return rows;
            }

            /// <summary>
            /// Pre-fills the start part's relations; an entry already read is not replaced.
            /// </summary>
            internal void Seed(string id, List<CatalogRelation> rows)
            {
                if (id != null && rows != null && !relations.ContainsKey(id)) relations[id] = rows;
            }

            internal bool Chains
            {
                // Chains are off for these three catalogue types, so their cores hold one part
                // each.
                get { return !(catalog is CaterpillarCatalog) && !(catalog is PerkinsCatalog) && !(catalog is BoschCatalog); }
            }

            internal List<CatalogRelation> Chain(string id)
            {
                List<CatalogRelation> rows;
                // Seeded or already read relations are used first, even when chains are off.
                if (relations.TryGetValue(id, out rows)) return rows;
                if (!Chains) return None;
                CompositePartCatalog composite = catalog as CompositePartCatalog;
                // A composite catalogue walks chains through its legacy relations.
                return composite == null ? Relations(id) : Legacy(composite, id);
            }

            private List<CatalogRelation> Legacy(CompositePartCatalog composite, string id)
            {
                List<CatalogRelation> rows;
                if (!legacy.TryGetValue(id, out rows))
                {
                    Spend();
                    rows = composite.Legacy.Relations(id) ?? new List<CatalogRelation>();
                    legacy[id] = rows;
                }
                return rows;
            }

            private List<CatalogRelation> Provided(ExternalCatalogue provider, string id)
            {
                // Keyed by provider brand and id, separated by a newline.
                string key = provider.Brand + "\n" + id;
                List<CatalogRelation> rows;
                if (!provided.TryGetValue(key, out rows))
                {
                    Spend();
                    rows = provider.Catalog.Relations(id) ?? new List<CatalogRelation>();
                    provided[key] = rows;
                }
                return rows;
            }

            /// <summary>
            /// Caches the read's result under brand and id, including a null result, so the read
            /// runs at most once.
            /// </summary>
            private List<CatalogPart> Anchors(string brand, string id, Func<List<CatalogPart>> read)
            {
                string key = brand + "\n" + id;
                List<CatalogPart> list;
                if (!anchors.TryGetValue(key, out list))
                {
                    Spend();
                    list = read();
                    anchors[key] = list;
                }
                return list;
            }

            internal bool Checked(string id)
            {
                return anchored.Contains(id);
            }

            /// <summary>
            /// Anchored parts are recorded as checked and cached, and they enter the ends as
            /// not-candidate.
            /// </summary>
            private void Anchor(CatalogPart p, List<KeyValuePair<string, bool>> ends)
            {
                if (p == null || string.IsNullOrEmpty(p.Id)) return;
                anchored.Add(p.Id);
                if (!parts.ContainsKey(p.Id)) parts[p.Id] = p;
                ends.Add(new KeyValuePair<string, bool>(p.Id, false));
            }

            // The same-brand numbers an other-brand part points at, each marked when only a
            // candidate link names it; kit tells that the part contains others.
            internal List<KeyValuePair<string, bool>> Ends(CatalogPart o, bool includeCandidates, out bool kit)
            {
                kit = false;
                List<CatalogRelation> rows = new List<CatalogRelation>();
                List<KeyValuePair<string, bool>> ends = new List<KeyValuePair<string, bool>>();
                CaterpillarCatalog cat = catalog as CaterpillarCatalog;
                BoschCatalog bosch = catalog as BoschCatalog;
                CompositePartCatalog composite = catalog as CompositePartCatalog;
                // Caterpillar and Bosch use anchors unless the part is one of their originals, in
                // which case a null read falls back to relations.
                if (cat != null || bosch != null)
                {
                    List<CatalogPart> found = cat != null
                        ? Anchors("CATERPILLAR", o.Id, () => cat.IsOriginal(o.Id) ? null : cat.Anchors(o.Id))
                        : Anchors("BOSCH", o.Id, () => bosch.IsOriginal(o.Id) ? null : bosch.Anchors(o.Id));
                    if (found != null)
                        foreach (CatalogPart p in found) Anchor(p, ends);
                    else rows = Relations(o.Id);
                }
                else if (composite != null)
                {
                    rows.AddRange(Legacy(composite, o.Id));
                    foreach (ExternalCatalogue provider in composite.Providers)
                    {
                        ExternalCatalogue source = provider;
                        if (string.Equals(provider.Brand, o.Brand, StringComparison.Ordinal))
                            rows.AddRange(Provided(provider, o.Id));
                        else
                            foreach (CatalogPart p in Anchors(provider.Brand, o.Id, () => source.Anchors(o.Id)) ?? new List<CatalogPart>())
                                Anchor(p, ends);
                    }
                }
                else rows = Relations(o.Id);
                foreach (CatalogRelation rel in rows)
                {
                    // A contains relation from the part itself marks it as a kit.
                    if (rel.Kind == "contains" && rel.FromId == o.Id) kit = true;
                    if (SameAsKind(rel.Kind) && rel.Kind != "candidate"
                        && (includeCandidates || !CandidateLink(rel)))
                        ends.Add(new KeyValuePair<string, bool>(OtherEnd(rel, o.Id), CandidateLink(rel)));
                }
                return ends;
            }
        }

        /// <summary>
        /// Thrown by Reader.Spend to unwind a step once its budget is spent; Compute catches it.
        /// </summary>
        private sealed class Late : Exception
        {
        }

        private sealed class CatalogueAcc
        {
            internal HashSet<string> Core;
            internal Look Look;
            internal string First;
            internal bool Verified;
            internal readonly List<string> Via = new List<string>();
        }

        /// <summary>
        /// Keeps the Reader, and with it the cache, across steps. Watch starts at creation and
        /// measures the whole search for ContinueMs.
        /// </summary>
        public sealed class CatalogueSearch
        {
            internal readonly UnifiedPartCatalog Catalog;
            internal readonly CatalogPart Part;
            internal readonly bool IncludeCandidates;
            internal readonly Reader Read;
            internal string Shown;
            internal Action<Result> DetailsChanged;
            internal readonly Stopwatch Watch = Stopwatch.StartNew();

            public CatalogueSearch(UnifiedPartCatalog catalog, CatalogPart part, bool includeCandidates, List<CatalogRelation> known)
            {
                Catalog = catalog;
                Part = part;
                IncludeCandidates = includeCandidates;
                Read = new Reader(catalog);
                if (part != null) Read.Seed(part.Id, known);
            }

            public int Steps { get; private set; }

            public Result Last { get; private set; }

            public int Reads { get { return Read.Reads; } }

            public Result Step(int budgetMs)
            {
                Steps += 1;
                // Each step recomputes the whole result; Last keeps the newest one.
                Last = Compute(this, budgetMs);
                return Last;
            }
        }

        /// <summary>
        /// Runs further steps from a Windows Forms timer, whose ticks arrive on the message loop of
        /// the box's thread. It replaces the searching section once a step completes or a limit is
        /// reached.
        /// </summary>
        private sealed class Continuation
        {
            private readonly TextBoxBase box;
            private readonly CatalogueSearch search;
            private readonly string expected;
            private readonly Timer timer;
            private bool stopped;

            internal Continuation(TextBoxBase box, CatalogueSearch search)
            {
                this.box = box;
                this.search = search;
                // The box text at creation; any later change to it cancels the continuation.
                expected = box.Text;
                // A one-millisecond interval so the next step runs as soon as the message loop is
                // free.
                timer = new Timer { Interval = 1 };
                timer.Tick += Tick;
            }

            internal void Start()
            {
                timer.Start();
            }

            internal void Stop()
            {
                // Runs only once; it disposes the timer and leaves the table entry alone if a
                // newer continuation took it.
                if (stopped) return;
                stopped = true;
                timer.Stop();
                timer.Tick -= Tick;
                timer.Dispose();
                Continuation current;
                if (continuing.TryGetValue(box, out current) && ReferenceEquals(current, this))
                    continuing.Remove(box);
            }

            private void Tick(object sender, EventArgs e)
            {
                if (stopped) return;
                // The timer is stopped during a step so ticks cannot overlap; it restarts only
                // when another step is wanted.
                timer.Stop();
                try
                {
                    if (box.IsDisposed || box.Text != expected) { Stop(); return; }
                    Result r = search.Step(CatalogueBudgetMs);
                    // If Stop ran while the step was working, nothing is written.
                    if (stopped) return;
                    // Steps repeat while the result is still stopped, fewer than 400 steps have
                    // run, and less than 8000 ms have passed since the search began.
                    if (r.Stopped && search.Steps < ContinueSteps && search.Watch.ElapsedMilliseconds < ContinueMs)
                    {
                        timer.Start();
                        return;
                    }
                    // Shown as final even when still stopped, which then gives the "stopped" note.
                    Finish(r);
                }
                catch (Exception ex)
                {
                    // Other errors are logged, and the last result is shown marked as stopped.
                    // Failures in logging or showing are swallowed so Stop still runs.
                    if (!(ex is UnauthorizedAccessException))
                    {
                        try { ErrorLog.Write(ex, "Also fits"); }
                        catch (Exception) { }
                        try
                        {
                            if (search.Last != null)
                            {
                                search.Last.Stopped = true;
                                Finish(search.Last);
                            }
                        }
                        catch (Exception) { }
                    }
                    Stop();
                }
            }

            private void Finish(Result r)
            {
                StringBuilder sb = new StringBuilder();
                Append(sb, r, false);
                // Observers hear about the result only while the box is unchanged, and before the
                // text is replaced.
                if (search.DetailsChanged != null && box.Text == expected) search.DetailsChanged(r);
                Replace(box, expected, search.Shown, sb.ToString());
                Stop();
            }
        }
    }
}
