/*
 * Provides helpers for tests of the main form's UI and of container-number extraction. Small
 * static predicates and measurements read control geometry, column widths, text widths and status
 * or screenshot-name strings. Three string tables supply messy container inputs: ready-made lines,
 * context templates with a {0} slot, and ten letter-and-digit stems. DocCheck gathers the state of
 * one document check: a shared form holder, a target folder, message lists, a tick count and a
 * timer. The Old class pulls container numbers out of text with one compiled regex and reports the
 * leftover digit-bearing tokens, either as normalized strings or as character spans.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace ValroLor
{
public static partial class TrackTests
{
    /// <summary>
    /// Integer division rounds down, so a cell with Top 10 and Height 21 gives 10 + 10 = 20.
    /// </summary>
    static int CellMiddle(Rectangle r) { return r.Top + r.Height / 2; }   // vertical centre of a Cell
    static string CountText(int x) { return x.ToString(); }
    static int ColumnWidth(ColumnHeader ch) { return ch.Width; }
    static bool IsPresent(Control c) { return c != null; }
    static string GridColumnWidthText(DataGridViewColumn c) { return c.Width.ToString(); }
    /// <summary>
    /// The match is case-sensitive: "ABCUT" and "CUT 2" count, but "cut" does not.
    /// </summary>
    static bool IsCut(string x) { return x.EndsWith("CUT") || x.Contains("CUT "); }
    /// <summary>
    /// A column counts as shown when its visible part reaches the smaller of its full width and
    /// max(30, MinimumWidth). With cutOverflow true, the display rectangle covers only the
    /// on-screen part. For Width 120 and MinimumWidth 5 the threshold is min(120, 30) = 30, so a
    /// column scrolled so that only 30 px remain still passes. For Width 20 the threshold is 20, so
    /// the whole column must be visible.
    /// </summary>
    static bool ColumnShown(DataGridView g, string col) { int i = g.Columns[col].Index;
        return g.GetColumnDisplayRectangle(i, true).Width >= Math.Min(g.Columns[col].Width, Math.Max(30, g.Columns[col].MinimumWidth)); }
    /// <summary>
    /// Recognises a screenshot name by the size tag it contains.
    /// </summary>
    static bool IsLargeShot(string x) { return x.Contains("@1180x760"); }
    static bool IsSideBySide(string x) { return x.EndsWith("side by side"); }
    static int CellBottom(Rectangle r) { return r.Bottom; }       // bottom edge of a Cell
    /// <summary>
    /// The lookup key is "mv" followed by the string form of the move's Type.
    /// </summary>
    static string MoveTypeText(ImsMove mv) { return L.T("mv" + mv.Type); }   // translated movement type
    /// <summary>
    /// SubItems[1] needs at least two subitems on the row; otherwise the indexer throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    static string SecondColumnText(ListViewItem r) { return r.SubItems[1].Text; }
    /// <summary>
    /// This is a prefix test, so region forms such as "en-GB" or "fr-CA" also pass.
    /// </summary>
    static bool IsEnglishOrFrench(string x) { return x.StartsWith("en") || x.StartsWith("fr"); }
    static string HeaderWidthText(ColumnHeader c) { return c.Width.ToString(); }
    static bool IsSmallShot(string x) { return x.Contains("@1024x740"); }
    static int LabelTop(Label t) { return t.Top; }
    static int OtherLabelTop(Label t) { return t.Top; }
    /// <summary>
    /// Size.Empty places no bound on the measurement. SingleLine keeps line breaks from wrapping,
    /// and NoPadding drops the side padding TextRenderer normally adds, so the result is the bare
    /// pixel width of the text in that font.
    /// </summary>
    static int TextWidth(string s, Font f) { return TextRenderer.MeasureText(s, f, Size.Empty,
        TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width; }
    static int ControlTop(Control c) { return c.Top; }
    /// <summary>
    /// Exact and case-sensitive with no trimming, so "ok\r\n" or "OK" fail here.
    /// </summary>
    static bool IsOkDownload(string x) { return x == "ok"; }
    static bool IsOkUpdate(string x) { return x == "ok"; }
    /// <summary>
    /// Unlike the exact checks around it, this trims first and tests only the prefix, so " ok\r\n"
    /// and "okay" both pass.
    /// </summary>
    static bool StartsOk(string x) { return x.Trim().StartsWith("ok"); }
    static bool IsOkSites(string x) { return x == "ok"; }
    // name the control so a failure here is actionable
    static string DescribeControl(Control c) { return c.Name != "" ? c.Name
        : c.GetType().Name + " in " + (c.Parent != null ? c.Parent.Text : ""); }
    static bool IsListView(Control c) { return c is ListView; }
    static bool IsListViewToo(Control c) { return c is ListView; }

    // ==========================================================================
    // PAST FIXED MARKET-REPORT PATTERNS
    // OCR invents 0/O and 5/S, numbers are broken by spaces/points/brackets, and
    // narrow and lowercase letters reach us.
    // ==========================================================================
    static readonly string[] PastFixed = {
        "MSUK 123456 5", "MSUK 1234565", "MSKY 123456 5", "MSKI 1234565", "MSKV 123456 5",
        "MSK 123456 5", "MSK 1234565", "MKSU 123456 5", "SMKU 1234565",
        "Container: MSUK 123456 5 / 40HC", "CNTR NO.: MSK 1234565 SEAL: ML123456",
        "TGHU8765432, MSUK 1234565, CSQU3054383",
        "MSKU 1234565\nMSUK 1234565\nCSQU 3054383",
        "OOLU 123456 7 OOUL 123456 7",
        "CSQU 305438 3, CSUQ 305438 3",
        "Conteneurs : TGHU 876543 2 - MSKY 123456 5 - ONEU 532040 4",
        "MSKU 1234565 et MSKU 123456 (le dernier chiffre manque)", "MSKV 1234565",
        "OOUL 123456 7", "CSUQ 305438 3",
        "ABC 1234565",
        "MSKU 123456 5 / CSQU 305438 3 / MSUK 123456 5",
        "Containers: MSKU 123456 5, MSKY 305438 3",
        "1\tMSKI 123456 5\t40HC\t21500",
        "MSKU 123456 5\r\nCSQU 305438 3\r\nMSUK 123456 5",
        "Containers:\r\nMSKU 123456 5\r\nMSUK 305438 3\r\nTGHU 789012 3",
        "1\tMSKY 123456 5\t40HC\t21500",
        // containers attached to their punctuation and to unit strings like 40HC.
        "MSKU 123456(5)", "MSKU123456(5)", "MSKU 123456 /5", "MSKU1234565x40HC",
        "MSKU1234565/40'HC", "MSKU1234565-40HC", "(MSKU1234565)", "MSKU1234565.", "MSKU-1234565",
        "MSKU.123456.5", "MSKU 123 456 5", "MSKU 1234 565", "MSKU 12345 65",
        "MSKU123 4565", "MSKU 123456 - 5",
        "1. MSKU1234565", "1)MSKU1234565", "N°1: MSKU1234565",
        "MSKU1234565;CSQU3054383", "MSKU 123456 5 CSQU 305438 3",
        "MSKU 12.34.56 5", "MSKU 123456 5 2026-10-12",
        "MSKU 1234565 12/10/2026",
        "OOLU 12345 67", "MSKU 12 34 56 5 and 12 pallets",
        "Cntr MSKU1234565 (40HC) seal ML1234567 G.W. 21500 KGS",
        "MSKU 123456 5\u00A0", "MSKU\t123456\t5",
        "ＭＳＫＵ\u3000１２３４５６\u3000５", "MSKU 123456 5，CSQU 305438 3",
        "TCLU 123 456 5", "TCLU 123456-5",
        "msku 1234565", "Msku 123456 5",
        "MSKU 1234565 / MSKU1234565",
        "CNTR:MSKU1234565", "CNTR:MSKU123456O", "Container:MSKU123456O", "Cntr No:0OLU1234567",
        "CNTR:MSKU1234565 CNTR:CSQU3O54383", "Conteneur:MSKU1234565CSQU3054383",
        "N°:MSKU123456O", "BOX:M5KU1234565", "CTNR:MSKU12345",
        "Containers:MSKU1234565,MSKU123456O", "1:MSKU123456O", "CNTR#MSKU123456O",
        "CNTR/MSKU123456O", "CNTR-MSKU123456O", "MSKU123456O:40HC", "G.W.:21500KGS",
        "NO.:ML1234567", "BOX:M5KU1234565", "MSKU123456O/40HC", "MSKU123456O(40HC)",
        "CNTR:MSKU1234565\r\nCNTR:MSKU123456O",
        "CNTR:MSKU1234565\r\nCNTR:MSKU123456O\r\nCSQU3054383",
        "MSK7 123456 5", "MSK0 123456 5", "CSQ8 305438 3", "MSK71234565",
        "Dear Sir,\r\nPlease find the containers:\r\nMSKU 12345O 5\r\nCSQU 305438 3\r\nETA 2026-10-12, G.W.:21500KGS, 1X40'HC\r\nBest regards",
        "Container MSKU 12345O 5 arrived 12/10/2026 at 14:20.",
        "1\tMSKU 12345O 5\t40HC\tML1234567\t21500",
        "MSKU1234565, MSKU 12345O 5, TGHU 789012 3",
        "CNTR NO: MSKU 12345O 5 / SEAL NO.: ML1234567",
        "ETA:2026-10-12", "12/10/2026", "14:20", "Tare:3750", "SEAL NO.:ML1234567",
        "ML1234567", "SEAL ML-1234567", "40'HC", "1X40HC", "USD5000", "INV2026001",
        "PO 4500012345", "Tel: +213 555 12 34 56", "B/L MEDUXY123456", "MAEU123456789",
        "COSU6123456789", "HS 8409.99.00", "8409990000", "Booking 123456789", "Voyage 245W",
        "VOY.245W", "IMO 9321483", "Lieu 16000 Alger", "Rue 12 Didouche", "Ref ABC1234567",
        "ABCD123", "TGHU 789012 3 et 40HC", "MSKU 1234565 / ML123",
        "Containers: MSKU1234565, 0OLU1234567, CSQU3054383",
        "OOLU 123456 7 / 0OLU 123456 7 / O0LU1234567",
        "C0SU1234567", "M5KU 123456 5", "MSKU123456O", "MSKU/123456/O", "MSKU-123456-O",
        "MSKU123456l", "MSKU1234565CSQU3054383", "MSKU 1 2 3 4 5 6 5", "MSKU 123.456.5",
        "MSKU1234565 MSKU123456555", "MSKU\u200B1234565", "MSKU 123456\u200B5",
        "\uFEFFMSKU1234565", "MSKU\u00AD1234565", "MSKU\u2060123456 5", "CSQU3054383\u200B",
        "MSKU 123456 (5)", "MSKU123456(5)", "MSKU 123456[5]", "MSKU 123456 - 5",
        "MSKU123456/5", "MSKU 123 4565", "MSKU 123456  5", "MSKU  123456 5",
        "MSKU 123456 5.", "MSKU 1234565O", "OOLU 123456 7", "0OLU 123456 7",
        "O0LU 123456 7", "00LU1234567", "0OLU1234567", "C0SU 123456 7", "M5KU1234565",
        "TGH0 123456 7", "SEGU1234567 / 0OLU7654321", "MSKU 123456O", "MSKU 123456-O",
        "MSKU123456 O", "TGHU 123456 O", "MSKUI23456O",
        "MSKU1234565\r\nOOLU123456O\r\nCSQU3054383",
        "MSKU 12345O 5", "MSKU 1234S65", "MSKU I234565", "MSKU 123456 S", "CSQU 3O5438 3",
        "msku 12345o 5", "MSKU12345O5", "MSKU 12345", "MSKU 1234567 8", "MSKU 123456",
        "MSKU 12 34 56 5", "MSKU-123-456-5", "MSKU.1234565", "MSKU:1234565", "MSKU#1234565",
        "N° MSKU1234565", "MSKU1234565/CSQU3054383", "MSKU1234565,CSQU3054383",
        "MSKU1234565-CSQU3054383", "MSKU 123456 5 / 6", "TGHU 123456-7 40HC",
        "TCNU 1234565O", "LIEU 16000", "Lieu:16000", "MENU 12345", "BLEU 123456",
        "Tare:3750 Max:30480", "Booking: 123456789", "B/L: MEDUA1234567", "ETA: 2026-10-12",
        "12.10.2026", "TEL 0550123456", "Ref: DRAVOLIN-2026-0042", "Invoice INV2026001",
        "PO#4500012345", "mskU1234565", "M S K U 1 2 3 4 5 6 5", "MSKU 1234565 (OK)",
        "MSKUl234565", "MSKU1234565:", "'MSKU1234565'", "\"MSKU 123456 5\"", "[MSKU1234565]",
        "MSKU–123456–5", "MSKU 123456 5\tCSQU 305438 3", "MSKU 123456\r\n5",
        "MSKU 12345O 5", "MSKU 1234S65", "MSKU I234565", "MSKU 123456 S", "MSKU 1Z3456 5",
        "MSKU 123 45B 5", "TGHU 12345O-5", "MSKU 12345O5", "MSKU12345O5", "MSKU-12345O-5",
        "MSKU/12345O/5", "MSKU 1234565O", "CSQU 3O5438 3", "CSQU 305438 3", "msku 12345o 5",
        "MSKU 12345O5, CSQU 305438 3", "MSKU 12345 65", "MSKU 1234 565", "MSKU 12 3456 5",
        "MSKU  12345O  5",
        "MSKU 123456 5, CSQU3054383; msku1234565\r\nContainer EISU 123456-7 40HC\tABCD12345 seal",
        "Containers: CSQU 305 438 3, ONEU 532040-4 / BICU 123456 5 (2 x 40' HC), ETA 2026-10-12 (12/10/2026 14:20), gross weight 12,500 kg / 24500KGS, seal SL123456 / 12345678, 1x40HC",
        "MSKU 12345 6 and TGHU 123456; container msku12345, ref XCSQU3054383",
        "B/L MAEU123456789 containers MSKU1234565, COSU6123456789 / OOLU1234567890; CSQU3054383.",
        "XCSQU3054383 CSQU30543831\r\nB/L MAEU100000200 containers MSKU1234565",
        "msku 12345 6, MSKU1234-565; MSKU:1234565 and ABCU 12 34 56 7",
        "ETA:2026-10-12, menu 12, ref 2026-10-12T14:20, 12.10.2026, invoice ABC 123",
        "CNTR NO.: TCLU1234565 / SEAL NO.: ML1234567 // G.W.:21500KGS N.W.:20000KGS MEAS:58CBM GW21500KGS\r\nTare:3750 MGW:30480 Seal:123456 SEAL NO.:ML1234567\r\nTare:3750, MGW:30480, CODE:84099100, Ref:PO-2026-118, Tel:0555123456\r\nLivraison chez 12345 Alger, Lieu 16000. Menu 12345.",
        "MSKU１２３４５６５ ＭＳＫＵ１２３４５６５; MSKU 123456 5、CSQU３０５４３８３ ＭＳＫＵ１２３４５",
        "Container TCLU 123456 5 (1 x 40HC), seal ML1234567, G.W. 21500 KGS 2x40HC, Livraison Lieu 16000 Alger, chez 12345 B, Menu 12 Alger, Bleu 40HC",
        "\u0001MSKU1234565\u0002 \u00020 \u0001",
        "CNTR 0OLU 123456 7 / SEAL NO.: ML1234567 // G.W.:21500KGS, ETA 12/10/2026 14:20, 1x40HC, Lieu 16000 Alger, Tel 0555123456, PO 4500012345, HS 8409.99.00, Booking 123456789, Tare:3750 MGW:30480, NIF 000016001234567, Route N°5 Km 12, 16000 Alger, Lot 2U 123456, MSKU 12345 6 2026-10-12, TGHU 12345 7 14:20",
        "TGHU 123456 7, 0OLU 123456 7", "MSKU 123456 5 / M5KU 123456 5 / CSQU 305438 3",
        "J9VU 4870990", "kj0z 583041 2", "X8QU/045910/4", "K4KU-446178-7", "MSK U1234565",
        "SAAZ345035O", "M5KU1234565C5QU3054383", "40HCMSKU1234565", "MSKU12345 6",
        "Tel: +213 555 12 34 56, USD 1,250.00, 37 686,00 DA, 1 250,00 €, HS 8409.99.00, Voyage 245W, IMO 9321483, 12-Oct-2026, 14h30",
        "MAEU 123456789 / HLCU HAM 230912345 / ONEY ABC12345678 / MEDU 123456 O",
        "MSKU - 1234565", "msuk 123456 5", "MSKU 123456 5 40HC 21500 KGS",
        "seal: ML1234567, MSUK 123456 5", "B/L: MSKU123456O", "N° 1234565",
        "Container MSKU\r\n1234565", "+213 1234565", "MSKU 123456 5 KG",
    };

    /// <summary>
    /// Wrapping the form in a reference object lets several holders share one FormRef. Assigning m
    /// later is then seen by every holder of that FormRef.
    /// </summary>
    sealed class FormRef { public MainForm m; }
    sealed partial class DocCheck {
        /// <summary>
        /// WriteFile combines file names with folder, so folder must be set before any write.
        /// </summary>
        public FormRef form; public string folder; public string longName; public string sup;
        public List<string> docInfo;
        public List<string> docBad; public int ticks; public bool seen; public System.Windows.Forms.Timer timer;
        /// <summary>
        /// These delegates are static, so one value is shared by every DocCheck instance rather
        /// than held per check.
        /// </summary>
        private static Func<Label, bool> labelTestA;
        private static Func<Label, bool> labelTestB;
        private static Func<ColumnHeader, int> widthOfColumn;
        private static Func<ListViewItem, bool> itemTestA;
        private static Func<ListViewItem, bool> itemTestB;
        private static Func<ListViewItem, bool> itemTestC;
        /// <summary>
        /// Each call overwrites any existing file of that name and returns the combined path. If
        /// name is rooted, Path.Combine returns name unchanged and folder is ignored; a null folder
        /// makes Path.Combine throw ArgumentNullException.
        /// </summary>
        public string WriteFile(string name, byte[] bytes) { string p = Path.Combine(folder, name);
        File.WriteAllBytes(p, bytes); return p; } }

    /// <summary>
    /// Each entry is a string.Format template with {0} as its only brace pair, so formatting never
    /// trips over a stray brace. Each one places a single container string inside a label, unit,
    /// list, table row or letter.
    /// </summary>
    static readonly string[] PastContexts = {
        "{0}", "CNTR:{0}", "Container:{0}", "CNTR NO.:{0}", "N°{0}", "N°:{0}",
        "CNTR#{0}", "CNTR/{0}", "1:{0}", "({0})", "{0}:40HC", "{0}/40HC", "{0}(40HC)",
        "{0} 40HC", "{0}/40'HC", "Bonjour, conteneur {0} arrive le 2026-10-12 a Alger.",
        "1\t{0}\t40HC\tML1234567\t21500", "MSKU1234565, {0}, TGHU 789012 3",
        "CNTR NO: {0} / SEAL NO.: ML1234567",
        "Dear Sir,\r\nPlease find the containers:\r\n{0}\r\nCSQU 305438 3\r\nETA 2026-10-12, G.W.:21500KGS, 1X40'HC\r\nBest regards",
        "Container {0} arrived 12/10/2026 at 14:20."
    };

    /// <summary>
    /// Each stem is four letters followed by six digits, ten characters in all. That is one
    /// character short of what Old.Written needs, so a test must append the eleventh character
    /// before a stem can match.
    /// </summary>
    static readonly string[] PastBases = {
        "MSKU123456", "CSQU305438", "ONEU532040", "TGHU876543", "OOLU123456",
        "BMOU234567", "ZCSU765432", "GESU555000", "TCNU998877", "SEGU112233"
    };
    /// <summary>
    /// This list is static, so entries persist across calls for the life of the process unless a
    /// test clears it.
    /// </summary>
    static List<string> uiErrors = new List<string>();
    static class Old {
        /// <summary>
        /// Matches three letters, then U, J or Z in either case, an optional single space, hyphen,
        /// slash or dot, six ASCII digits, another optional separator, and one digit. No letter or
        /// digit may sit on either side. "MSKU 123456 5" matches, while "MSKU 12345O 5" (letter O),
        /// "MSKU 123 456 5" (two gaps) and the first half of "MSKU1234565CSQU3054383" (a letter
        /// follows) do not.
        /// </summary>
        static readonly Regex Written = new Regex(@"(?<![A-Za-z0-9])[A-Za-z]{3}[UJZujz][ \-/.]?[0-9]{6}[ \-/.]?[0-9](?![A-Za-z0-9])");
        /// <summary>
        /// Null input is treated as empty, giving two empty lists.
        /// </summary>
        public static List<string> Split(string text, out List<string> refused) {
            List<string> found = new List<string>(), leftover = new List<string>();
            // Each match is normalized and added in text order, then replaced by one space so that
            // neighbouring tokens cannot fuse. Because matches shrink to a single character,
            // offsets in the leftover text no longer line up with the input.
            string left = Written.Replace(text ?? "", delegate(Match m) { found.Add(Iso6346.Normalize(m.Value)); return " "; });
            // The leftover is split on whitespace, commas and semicolons, and only runs with a
            // digit are refused. For "Containers: MSKU 123456 5, 40HC" the result is one found
            // number with refused = ["40HC"]. char.IsDigit also accepts full-width digits, so a
            // full-width number lands in refused.
            foreach (string run in Regex.Split(left, @"[\s,;]+"))
                if (run.Trim() != "" && run.Any(char.IsDigit)) leftover.Add(run.Trim());
            refused = leftover; return found; }
        /// <summary>
        /// Returns [start, end) pairs into the original string instead of strings, using the same
        /// separators as Split.
        /// </summary>
        public static List<int[]> Spans(string text, out List<int[]> refused) {
            string raw = text ?? ""; List<int[]> ok = new List<int[]>(), bad = new List<int[]>();
            // Matched characters are blanked one for one rather than replaced, so the text keeps
            // its length and every refused span indexes the input directly. For "MSKU1234565;40HC"
            // the result is ok = [0, 11] and refused = [12, 16].
            char[] chars = raw.ToCharArray();
            foreach (Match m in Written.Matches(raw)) { ok.Add(new int[] { m.Index, m.Index + m.Length });
                for (int i = m.Index; i < m.Index + m.Length; i++) chars[i] = ' '; }
            foreach (Match m in Regex.Matches(new string(chars), @"[^\s,;]+"))
                if (m.Value.Trim() != "" && m.Value.Any(char.IsDigit)) bad.Add(new int[] { m.Index, m.Index + m.Length });
            refused = bad; return ok; }
    }
}}
