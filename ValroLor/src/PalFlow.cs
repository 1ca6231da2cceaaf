namespace ValroLor {
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;

/// <summary>What is handed on to the packing book when it is made: the
/// outcome, the account used and the moment.</summary>
public sealed class PalBookLoad {
    public PalOutcome Outcome;
    public PalAccUsed Acc;
    public string Moment = "a";
}

/// <summary>Which packing list to read: a path, or a menu to pick from, or a
/// question to ask, or an error - with a note for the user.</summary>
public sealed class PalChoice {
    public List<DossierFile> Menu;
    public bool Ask;
    public PalList List;
    public string Path = "";
    public string Note = "";
    public string Error = "";
}

/// <summary>The outcome of making the packing book: the sentences the window
/// puts on the status line, and the saved file to open afterwards.</summary>
public sealed class PalResult {
    public bool Ok;
    public PalList List;
    public PalOut Out;
    public int Bad;
    public string Text = "";
    public string Done = "";
    public string OutPath = "";
    public List<string> Warn = new List<string>();
}

/// <summary>Wires the reading step to the files: which packing list to show,
/// what to write beside it, the record of what was written, and opening the
/// result.</summary>
public static class PalFlow {
    public const string Suffix = " - palettes";
    public const string Ext = ".xlsx";

    /// <summary>How many times Open has asked the system to open a file,
    /// since the program started.</summary>
    internal static int Starts;

    /// <summary>The language the packing book is written in: the setting
    /// pal.book.lang when it names a known language, the interface language
    /// for "ui", French otherwise.</summary>
    public static string BookLang(Dictionary<string, string> settings) {
        string v;
        if (settings == null || !settings.TryGetValue("pal.book.lang", out v))
            return "fr";
        v = (v ?? "").Trim().ToLowerInvariant();
        if (v == "ui") return L.Codes[L.Cur];
        return Array.IndexOf(L.Codes, v) < 0 ? "fr" : v;
    }

    static string Ext0(string name) {
        return (Path.GetExtension(name ?? "") ?? "").ToLowerInvariant();
    }
    static bool IsExcel(string name) {
        var e = Ext0(name);
        return e == PalFlow.Ext || e == ".xlsm" || e == ".xls" || e == ".csv" || e == ".txt";
    }
    static bool IsPdf(string name) { return Ext0(name) == ".pdf"; }
    static bool IsWord(string name) { return WordDocx.IsWordName(name); }

    /// <summary>Empty when the file can be read; otherwise the sentence
    /// naming the formats that can - in the caller's language.</summary>
    public static string Unreadable(string name) {
        return IsExcel(name) || IsPdf(name) || IsWord(name) ? "" : L.F("palLaterFormat", name);
    }

    /// <summary>Which packing list to show: the file offered, else the other
    /// packing lists of the folder - spreadsheets first, then Word, then PDF.</summary>
    public static PalChoice Choose(string dir, DossierFile pick) {
        PlanAccess.Require("imports");
        EmployeeAccess.Require("data.read");
        var r = new PalChoice();
        var why = "";
        if (pick != null) {
            if (Unreadable(pick.Name) == "") {
                var l = PalImport.Read(Path.Combine(dir, pick.Name));
                // A spreadsheet or Word file is taken even if it reported a problem, as long as
                // check H1 is absent; a PDF must also have read with no problem at all.
                if (!l.Checks.Any(c => c.Code == "H1") && (!IsPdf(pick.Name) || l.Problem == "")) {
                    r.Path = Path.Combine(dir, pick.Name); r.List = l; return r;
                }
                why = l.Problem;
            } else why = Unreadable(pick.Name);
        }
        // The offered file is left out of the candidates so a failed pick is not offered again;
        // newest first, compared as ordinal strings on Added.
        var list = Dossiers.List(dir).Where(d => d.Type == "packing" && (pick == null || !d.Name.Equals(pick.Name, StringComparison.OrdinalIgnoreCase))).OrderByDescending(d => d.Added, StringComparer.Ordinal).ToList();
        var xl = list.Where(d => IsExcel(d.Name)).ToList();
        if (xl.Count == 1) { r.Path = Path.Combine(dir, xl[0].Name); r.Note = L.F("palFromPl", xl[0].Name); return r; }
        if (xl.Count > 1) { r.Menu = xl; r.Note = L.T("palPickPl"); return r; }
        var docx = list.Where(d => IsWord(d.Name)).ToList();
        if (docx.Count == 1) { r.Path = Path.Combine(dir, docx[0].Name); r.Note = L.F("palFromPl", docx[0].Name); return r; }
        if (docx.Count > 1) { r.Menu = docx; r.Note = L.T("palPickPl"); return r; }
        // When the offered file was itself a packing list and no spreadsheet or Word alternative
        // exists, its own failure reason is shown instead of falling back to a PDF.
        if (pick != null && pick.Type == "packing") { r.Error = why; return r; }
        var pdf = list.Where(d => IsPdf(d.Name)).ToList();
        if (pdf.Count == 1) { r.Path = Path.Combine(dir, pdf[0].Name); r.Note = L.F("palFromPl", pdf[0].Name); return r; }
        if (pdf.Count > 1) { r.Menu = pdf; r.Note = L.T("palPickPl"); return r; }
        // Ask is set only when the folder has no other packing list at all; otherwise the first
        // (newest) one names the unreadable format.
        if (list.Count == 0) r.Ask = true;
        else r.Error = L.F("palLaterFormat", list[0].Name);
        return r;
    }

    /// <summary>Make the workbook read from <paramref name="listPath"/> and, on
    /// success, put it beside it. Any error comes back in the result rather than
    /// thrown - the window only has to print it.</summary>
    public static PalResult Run(string dir, string listPath, PalList list, string supplier, string lang) {
        return Run(dir, listPath, list, supplier, lang, null);
    }
    public static PalResult Run(string dir, string listPath, PalList list, string supplier, string lang, PalBookLoad load) {
        PlanAccess.Require("imports");
        EmployeeAccess.Require("data.read");
        EmployeeAccess.Require("data.write");
        var r = new PalResult();
        var l = list ?? PalImport.Read(listPath);
        r.List = l;
        // A list that read with a problem, or is blocked, ends here with nothing written and no
        // record touched.
        if (l.Problem != "" || l.Blocked) {
            r.Text = l.Problem != "" ? l.Problem : L.F("palNoPl", Path.GetFileName(listPath));
            return r;
        }
        var pal = Path.Combine(dir, "palettes");
        var stem = Path.GetFileNameWithoutExtension(listPath) + PalFlow.Suffix;
        var outName = stem + PalFlow.Ext;
        string journal;
        try {
            // The stem is chosen again here so the record and the output share one name; the
            // values set above are only what the error message uses if this throws.
            stem = PalFiles.Stem(pal, Path.GetFileNameWithoutExtension(listPath), PalFlow.Suffix, PalFlow.Ext);
            outName = stem + PalFlow.Suffix + PalFlow.Ext;
            journal = PalJournal.PathFor(pal, stem);
            //what was recorded before is read; a record file that cannot be
            //read is reported instead
            var old = new List<PalJournalRow>();
            var bad = 0;
            var oNote = "";
            // An unreadable record is not fatal: the run goes on with no earlier rows, and the
            // reason is added to the warnings.
            try { old = PalJournal.Read(journal, out bad); }
            catch (Exception ex) { oNote = L.F("palReadFail", Path.GetFileName(journal), InvoiceImport.Reason(ex)); }
            //the files this record already wrote are known when the name is chosen
            var path = PalFiles.OutPath(pal, stem, PalFlow.Suffix, PalFlow.Ext, n => PalJournal.Outs(old, n));
            outName = Path.GetFileName(path.Path);
            byte[] bytes;
            List<int> exClash;
            // The book is built fully in memory before anything is written, so a failure here
            // leaves the folder untouched.
            try { if (PalFiles.Hook != null) PalFiles.Hook("make"); bytes = PalBook.Make(l, lang, supplier, DateTime.Now, load, out exClash).Save(); }
            catch (OutOfMemoryException) { r.Text = L.F("palBookTooLarge", Path.GetFileName(listPath)); return r; }
            catch (ArgumentOutOfRangeException) { r.Text = L.F("palBookTooLarge", Path.GetFileName(listPath)); return r; }
            //access is checked again before anything is written
            PlanAccess.Require("imports");
            EmployeeAccess.Require("data.write");
            Directory.CreateDirectory(pal);
            var rows = new List<string>();
            var note = "";
            // The source row is added once per list content (by its SHA-256), so running the same
            // list again only adds an out row.
            if (!PalJournal.HasSrc(old, l.Sha256)) rows.Add(PalJournal.Row(l.Sha256, "src", "-", "-", Path.GetFileName(listPath)));
            //the record names the exact file written, so a rename is never hidden
            rows.Add(PalJournal.Row(l.Sha256, "out", "xlsx", Path.GetFileName(path.Path), PalFiles.Sha256(bytes)));
            try { PalFiles.Append(journal, "time\tuser\tsha\tkind\tkey\tfield\tvalue", rows); }
            catch (Exception ex) {
                note = L.F("palWriteError", Path.GetFileName(journal), InvoiceImport.Reason(ex));
                // When the record could not be written, an existing file at the chosen path is not
                // overwritten: a fresh name is picked with no recorded outputs, keeping the first
                // reason for the warning.
                if (File.Exists(path.Path)) { var safe = PalFiles.OutPath(pal, stem, PalFlow.Suffix, PalFlow.Ext, n => null); safe.Why = path.Why; path = safe; outName = Path.GetFileName(path.Path); }
            }
            // The workbook is written after the record, so a record row can exist for a file whose
            // write then failed; that failure lands in the outer catch.
            PalFiles.Write(path.Path, bytes);
            r.Ok = true; r.OutPath = path.Path; r.Out = path;
            r.Bad = bad;
            var lg = L.Codes[L.Cur];
            var packs = l.Packages.Where(p => p.No > 0).ToList();
            // Declared totals win over sums; a line or package with no value is skipped, and when
            // none has one the total shows as "-".
            var tkg = !double.IsNaN(l.DeclGross) ? l.DeclGross : (l.Lines.Any(x => !double.IsNaN(x.GrossT)) ? l.Lines.Where(x => !double.IsNaN(x.GrossT)).Sum(x => x.GrossT) : double.NaN);
            var tcbm = !double.IsNaN(l.DeclCbm) ? l.DeclCbm : (packs.Any(p => p.Cbm > 0) ? packs.Sum(p => p.Cbm) : double.NaN);
            // The non-breaking space keeps the number and its unit on one line in the status text.
            r.Done = L.F("palDone", PalText.Num(lg, packs.Count), PalText.Num(lg, l.Lines.Count), PalText.Num(lg, l.Lines.Sum(x => x.Qty)), double.IsNaN(tkg) ? "-" : PalText.Num(lg, tkg) + "\u00A0kg", double.IsNaN(tcbm) ? "-" : PalText.N(lg, tcbm, "#,##0.###") + "\u00A0m³", "palettes\\" + Path.GetFileName(path.Path));
            var nChecks = l.Checks.Count(c => c.Level == "W");
            if (nChecks > 0) r.Done += "  ·  " + L.F("palDoneChecks", PalText.Num(lg, nChecks), PalText.In(lang, "palShChecks"));
            var first = Path.GetFileName(path.First);
            var final = Path.GetFileName(path.Path);
            if (path.Why == "busy") r.Warn.Add(L.F("palBusyFile", first, final));
            if (path.Why == "denied") r.Warn.Add(L.F("palDeniedFile", first, final));
            if (path.Why == "edited") r.Warn.Add(L.F("palEdited", first, final));
            if (path.Why == "unrecorded") r.Warn.Add(L.F("palNotRecorded", first, final));
            if (oNote != "") r.Warn.Add(oNote);
            if (bad > 0) r.Warn.Add(L.F("palCorrBad", bad, Path.GetFileName(journal)));
            if (note != "") r.Warn.Add(note);
            // Only the first package whose entry in exClash is 0 gets a note; the list is assumed
            // to line up with l.Packages by index.
            var fp = exClash.IndexOf(0);
            if (fp >= 0) r.Warn.Add(PalBook.CapNote(lg, lang, l.Packages[fp]));
            r.Text = Status("", r, null);
        }
        catch (PalPathLong pl) { r.Ok = false; r.Text = pl.Message; }
        catch (PalNoName nn) { r.Ok = false; r.Text = nn.Message; }
        catch (Exception ex) { r.Ok = false; r.Text = L.F("palWriteError", outName, InvoiceImport.Reason(ex)); }
        return r;
    }

    /// <summary>The sentences the window puts on the status line - kept here
    /// so both can be read and tested without opening the window.</summary>
    public static string Status(string note, PalResult r, string openWhy) {
        var s = new List<string>();
        if (!r.Ok) s.Add(r.Text);
        else {
            s.AddRange(r.Warn);
            // The open message goes after the first warning when the file name changed (that
            // warning explains the name), otherwise first.
            if (!string.IsNullOrEmpty(openWhy)) s.Insert(r.Out != null && r.Out.Why != "" && s.Count > 0 ? 1 : 0, openWhy);
            // The caller's note is shown only when nothing else would precede the summary.
            if (s.Count == 0 && !string.IsNullOrEmpty(note)) s.Add(note.Trim());
            s.Add(r.Done);
        }
        return string.Join("  ", s.Where(p => !string.IsNullOrEmpty(p)).ToArray());
    }

    /// <summary>Ask the system to open the file; in quiet mode or when asked
    /// not to it is not done. The returned sentence is shown on the status
    /// line, so a book that saved but would not open says which program is missing.</summary>
    public static string Open(string path, bool shot) {
        // Starts is counted only for real attempts, not in quiet mode or when shot is set.
        if (Quiet.On || shot) return null;
        try { Starts++; System.Diagnostics.Process.Start(path); return null; }
        catch (System.ComponentModel.Win32Exception) { return PalFlow.NoApp(); }
        catch (Exception ex) { return ex.Message; }
    }
    internal static string NoApp() {
        return L.F("palNoApp", L.T("docFolder"));
    }
}

/// <summary>The handling marks read from a packing list - only recognised in
/// these forms, so an ordinary part name never counts as a mark.</summary>
public sealed class PalMarks {
    static readonly CultureInfo IC = CultureInfo.InvariantCulture;
    static readonly System.Text.RegularExpressions.Regex FragRx = new System.Text.RegularExpressions.Regex(@"(?<![A-Z])(?:FRAGILE|FR[AÁ]GIL|ZERBRECHLICH|HANDLE\s+WITH\s+CARE)(?![A-Z])|易碎|小心轻放", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    static readonly System.Text.RegularExpressions.Regex UpRx = new System.Text.RegularExpressions.Regex(@"THIS\s+(?:SIDE|WAY|END)\s+UP|(?<![A-Z])(?:UPRIGHT|TOP\s+SIDE\s+UP|HAUT|ARRIBA|OBEN)(?![A-Z])|NE\s+PAS\s+RETOURNER|DO\s*N[O']?T\s+(?:INVERT|TURN\s+OVER|TURN\s+UPSIDE)|向上|朝上|禁止倒置|切勿倒置|不可倒置", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    /// <summary>
    /// "NO STACKING LIMIT" is excluded so a stacking limit is not read as not stackable.
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex NoStackRx = new System.Text.RegularExpressions.Regex(@"DO\s*N[O']?T\s+(?:DOUBLE\s+)?STACK|(?<![A-Z])NO\s+STACK(?:ING)?(?![A-Z])(?!\s+LIMIT)|(?<![A-Z])(?:NOT|NON)[\s-]*STACKABLE|TOP\s+LOAD\s+ONLY|NON[\s-]+GERBABLE|NE\s+PAS\s+GERBER|GERBAGE\s+INTERDIT|NO\s+APILAR|NO\s+APILABLE|NICHT\s+STAPEL|勿堆|禁止堆|不可堆|不能堆|严禁堆", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    /// <summary>
    /// Counts are one or two digits; "STACK 50 KG" is excluded so a weight is not read as a tier
    /// count.
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex HighRx = new System.Text.RegularExpressions.Regex(@"MAX(?:IMUM)?\.?\s*(?<n>[0-9]{1,2})\s*(?:HIGH|TIERS?|LAYERS?|LEVELS?|COUCHES|NIVEAUX|CAPAS|LAGEN)(?![A-Z])|(?<![0-9])(?<n>[0-9]{1,2})\s*(?:HIGH|TIERS?|LAYERS?|LEVELS?|COUCHES|NIVEAUX|CAPAS|LAGEN)\s*MAX|UP\s+TO\s+(?<n>[0-9]{1,2})\s*(?:HIGH|TIERS?|LAYERS?|LEVELS?)(?![A-Z])|STACK(?:ING)?\s*(?:LIMIT|MAX(?:IMUM)?\.?)?\s*[:=]?\s*(?<n>[0-9]{1,2})(?![0-9])(?!\s*KG)|GERBAGE\s*(?:MAX(?:IMUM)?)?\.?\s*[:=]?\s*(?<n>[0-9]{1,2})(?![0-9])(?!\s*KG)|堆码层数(?:极限)?\s*[:：]?\s*(?<n>[0-9]{1,2})|最多堆\s*(?<n>[0-9]{1,2})\s*层", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    static readonly System.Text.RegularExpressions.Regex TopKgRx = new System.Text.RegularExpressions.Regex(@"(?<![0-9])(?<n>[0-9]{1,4})\s*KGS?\s*(?:MAX(?:IMUM)?\.?\s*)?(?:ON\s+TOP|DESSUS|ENCIMA)|(?:STACK(?:ING)?\s*(?:LIMIT|LOAD|MAX(?:IMUM)?\.?)|GERBAGE|MAX(?:IMUM)?\.?\s*(?:TOP\s+)?LOAD)\s*(?:MAX(?:IMUM)?\.?)?\s*[:=]?\s*(?<n>[0-9]{1,4})\s*KGS?|堆码(?:重量)?极限\s*[:：]?\s*(?<n>[0-9]{1,4})\s*(?:KG|公斤|千克)", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    public bool Fragile, NoStack, Up;
    /// <summary>The most pieces the packing list allows on top of this one; 0 = no cap given.</summary>
    public int High;
    /// <summary>What the packing list allows on top of this one, kg; -1 = no limit given.</summary>
    public double TopKg = -1;
    /// <summary>
    /// A TopKg of 0 counts as a mark: it means nothing may go on top, unlike -1 (no limit given).
    /// </summary>
    public bool Any { get { return Fragile || NoStack || Up || High > 0 || TopKg >= 0; } }

    /// <summary>A working copy - the decisions put on it can be undone
    /// without changing what the packing list said.</summary>
    public PalMarks Copy() {
        // A shallow copy is enough because every field is a value type.
        return (PalMarks)MemberwiseClone();
    }
    /// <summary>The whole of this one and the whole of the other: fragile /
    /// not stackable / this side up join, and for a weight or a count the
    /// lower (stricter) one of the two wins.</summary>
    public PalMarks Or(PalMarks o) {
        var r = Copy();
        if (o == null) return r;
        r.Fragile |= o.Fragile; r.NoStack |= o.NoStack; r.Up |= o.Up;
        // A zero or negative count means no cap, so only a positive one takes part; 3 and 5 give
        // 3, 0 and 5 give 5.
        if (o.High > 0) r.High = r.High > 0 ? Math.Min(r.High, o.High) : o.High;
        if (o.TopKg >= 0) r.TopKg = r.TopKg >= 0 ? Math.Min(r.TopKg, o.TopKg) : o.TopKg;
        return r;
    }

    /// <summary>The form used when a reading is written down: "none" when
    /// there is no mark, otherwise the marks separated by ';'. It is
    /// complete - a weight or a count a packing list allows is not lost.
    /// Lower-case, so the language of the packing list plays no part.</summary>
    public string Code() {
        var s = new List<string>();
        if (Fragile) s.Add("fragile");
        if (NoStack) s.Add("nostack");
        if (Up) s.Add("up");
        if (High > 0) s.Add("high=" + High.ToString(IC));
        // Invariant culture with up to three decimals, so 12.5 writes "topkg=12.5" whatever the
        // machine's language.
        if (TopKg >= 0) s.Add("topkg=" + TopKg.ToString("0.###", IC));
        return s.Count == 0 ? "none" : string.Join(";", s.ToArray());
    }
    /// <summary>The reading a decision wrote down, back. Any other text
    /// gives back null, so the answer recorded for this mark is kept
    /// untouched.</summary>
    public static PalMarks FromCode(string s) {
        var r = new PalMarks();
        s = (s ?? "").Trim();
        if (s == "" || s == "none") return r;
        foreach (var part in s.Split(';')) {
            var t = part.Trim();
            if (t == "fragile") r.Fragile = true;
            else if (t == "nostack") r.NoStack = true;
            else if (t == "up") r.Up = true;
            else if (t.StartsWith("high=")) { int n; if (!int.TryParse(t.Substring(5), System.Globalization.NumberStyles.None, IC, out n) || n < 1 || n > 99) return null; r.High = n; }
            else if (t.StartsWith("topkg=")) { double w; if (!double.TryParse(t.Substring(6), System.Globalization.NumberStyles.Float, IC, out w) || w < 0 || w > 10000) return null; r.TopKg = w; }
            else return null;
        }
        return r;
    }

    public static PalMarks FromText(string text) {
        var r = new PalMarks();
        var u = PalBl.Ascii(text ?? "");
        if (u.Trim() == "") return r;
        // Only the first 2000 characters are searched, bounding the regex cost on long text.
        if (u.Length > 2000) u = u.Substring(0, 2000);
        r.Fragile = FragRx.IsMatch(u);
        r.Up = UpRx.IsMatch(u);
        r.NoStack = NoStackRx.IsMatch(u);
        var tk = TopKgRx.Match(u);
        double tkv;
        // The weight phrase is removed before the tier count is searched, so "STACKING LIMIT 500
        // KGS" is not also read as a count.
        if (tk.Success && double.TryParse(tk.Groups["n"].Value, System.Globalization.NumberStyles.None, IC, out tkv)) { r.TopKg = tkv; u = u.Remove(tk.Index, tk.Length); }
        var hi = HighRx.Match(u);
        int h;
        // A match of 0 ("MAX 0 HIGH") leaves High at 0, i.e. no cap.
        if (hi.Success && int.TryParse(hi.Groups["n"].Value, System.Globalization.NumberStyles.None, IC, out h) && h >= 1) r.High = h;
        return r;
    }
    /// <summary>Each mark in words, in the given language, joined by " · ".</summary>
    public string Words(string lang) {
        var o = new List<string>();
        if (Fragile) o.Add(PalText.In(lang, "palMk_fragile"));
        if (NoStack) o.Add(PalText.In(lang, "palMk_nostack"));
        if (Up) o.Add(PalText.In(lang, "palMk_up"));
        if (High > 0) o.Add(PalText.F(lang, "palMk_high", High));
        if (TopKg >= 0) o.Add(PalText.F(lang, "palMk_topkg", PalText.N(lang, TopKg, "#,##0.#")));
        return string.Join(" · ", o.ToArray());
    }
}
}
