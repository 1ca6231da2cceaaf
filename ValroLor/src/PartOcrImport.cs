/*
 * Turns a PDF or a scanned picture into part lines that a person reviews before import. Read
 * checks the file size and runs the native text import. For PDFs it merges the native text rows
 * with local OCR text page by page. For pictures it runs OCR and may try turned copies of each
 * image. FromPages groups each page's text boxes into visual rows, finds a heading row with a
 * reference column, and sends later rows through table or free-row parsing. The result is
 * PartOcrLine entries with a suggested reference, a quantity and warnings. Reviewed validates the
 * edited, included lines and turns them into an ImportResult.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace ValroLor {
/// <summary>Local OCR/page preview for PDFs and scanned supplier pictures.</summary>
public static class PartOcrImport {
    /// <summary>
    /// FromPages refuses more than MaxPages pages and any page number outside 0 to 11. MaxLines
    /// caps both the incoming text items and the lines produced. MaxLineChars also makes
    /// ReadingQuality ignore over-long lines.
    /// </summary>
    public const int MaxPages = 12, MaxLines = 12000, MaxLineChars = 4000;
    /// <summary>
    /// Above 64 MiB, Read only keeps a PDF's native import result and never runs OCR.
    /// </summary>
    public const long MaxBytes = 64L * 1024 * 1024;
    /// <summary>
    /// Group 1 captures the number after a Latin-script label and group 2 the number after the CJK
    /// label. The negative lookahead rejects a number followed by more letters, digits or
    /// separators, by a space and a digit, or by an operator and a digit. So "Qty: 5" yields "5",
    /// while "Qty 5 x 2" and "Qty 5/6" give no match. A leading sign can be captured, but
    /// ValidQuantity later refuses it.
    /// </summary>
    static readonly Regex QuantityLabel = new Regex(@"(?:\b(?:qty|quantity|quantit[ée]|menge|cantidad)\s*[:=]?\s*([+-]?\d[\d.,]*)|数量\s*[:：=]?\s*([+-]?\d[\d.,]*))(?![\p{L}\p{N}.,/%:+-]|\s+\d|\s*[/+×x-]\s*\d)", RegexOptions.IgnoreCase);
    /// <summary>
    /// Anchored at the line start, so only lines that begin with one of these labels are treated as
    /// metadata. Such lines never yield references and are left out of the reading-quality score.
    /// </summary>
    static readonly Regex Metadata = new Regex(@"^\s*(?:NIF|NIS|RC|RIB|IBAN|SWIFT|TEL|FAX|Total|Subtotal|Date|Invoice|Facture|Account|Compte|VAT|TVA)\b\s*[:：]?", RegexOptions.IgnoreCase);
    /// <summary>
    /// Uppercase letters and digits, optionally joined by dot, slash, space or hyphen, starting and
    /// ending on a letter or digit. Lowercase or other symbols make a candidate count as "bad" in
    /// ReadingQuality.
    /// </summary>
    static readonly Regex PlainNumber = new Regex(@"^[A-Z0-9](?:[A-Z0-9./ -]*[A-Z0-9])?$");
    /// <summary>
    /// Matches an invoice-style number made of a four-digit year from 1950 to 2049 and up to six
    /// digits, in either order, after a label or a numero sign. NumbersIn blanks these out so
    /// document numbers are never suggested as part references.
    /// </summary>
    static readonly Regex DocumentNumber = new Regex(@"(?:\b(?:invoice|facture|proforma|devis)\b\s*(?:N[°º]|No\.?)?|\bN[°º]|\bNo\b\.?)\s*[:#]?\s*(?:(?:19[5-9]\d|20[0-4]\d)\s*/\s*\d{1,6}|\d{1,6}\s*/\s*(?:19[5-9]\d|20[0-4]\d))(?![\w/])", RegexOptions.IgnoreCase);

    /// <summary>
    /// The first four bytes are the ASCII "%PDF" signature. The extension is accepted as a second
    /// test, so a .pdf with another header still counts as a PDF.
    /// </summary>
    public static bool IsPdf(string path) {
        using (FileStream s = InvoiceImport.OpenShared(path)) {
            byte[] b = new byte[4];
            return (s.Read(b, 0, 4) == 4 && b[0] == 0x25 && b[1] == 0x50 && b[2] == 0x44 && b[3] == 0x46) || string.Equals(Path.GetExtension(path), ".pdf", StringComparison.OrdinalIgnoreCase);
        }
    }
    /// <summary>
    /// The returned document owns source and its page images. Any exception disposes source before
    /// it is rethrown. Cancellation is checked between each costly step.
    /// </summary>
    public static PartOcrDocument Read(string path, System.Threading.CancellationToken cancel) {
        cancel.ThrowIfCancellationRequested();
        string full = Path.GetFullPath(path);
        FileInfo fi = new FileInfo(full);
        // Existence is checked on the full path before anything is opened, giving a localized
        // error instead of an IO exception.
        if (!fi.Exists) throw new InvalidDataException(ImportedPartText.K("file.missing"));
        CompanyInvoiceProposal source = new CompanyInvoiceProposal { SourcePath = full };
        try {
            bool pdf = IsPdf(full);
            // Oversized PDFs keep their native text import when it produced anything;
            // every other oversized file is refused.
            if (fi.Length > MaxBytes) {
                // An oversized PDF is returned with only its native result when that result
                // carries an error, a protection flag or at least one line. Otherwise it falls
                // through to the same size error as any other oversized file.
                if (pdf) {
                    ImportResult large = InvoiceImport.Read(full);
                    cancel.ThrowIfCancellationRequested();
                    if (large.Error != "" || large.Protected || large.Lines.Count > 0) {
                        PartOcrDocument limited = new PartOcrDocument { Source = source, Original = large };
                        limited.Warnings.Add("Local OCR/page preview is limited to 64 MiB. The existing native text import is preserved; scanned pages of a mixed PDF may be missing. Split it locally to review scanned pages.");
                        return limited;
                    }
                }
                throw new InvalidDataException(ImportedPartText.K("file.tooBig"));
            }
            // Scanner pictures that are not PDFs skip the native import. They get an empty result
            // already flagged OcrReviewNeeded, so they can never take the native-only return
            // further down.
            ImportResult original = PartListImageInput.IsScannerPicture(full) && !pdf ? new ImportResult { OcrReviewNeeded = true } :
                 InvoiceImport.Read(full);
            cancel.ThrowIfCancellationRequested();
            // The error check compares with "" exactly, so an import result must report "no error"
            // as an empty string.
            if (original.Error != "" || original.Protected)
                // File/password failures keep the original Error/Protected result;
                // OCR is never invoked to recover a protected source.
                return new PartOcrDocument { Source = source, Original = original };
            // rows stays empty for pictures, so every picture page takes the OCR-only branch of
            // the merge loop.
            List<PdfRow> rows = new List<PdfRow>();
            bool unsupported = false, protectedPdf = false, bounded = false;
            if (pdf) {
                rows = PdfText.Rows(full, out unsupported, out protectedPdf, out bounded);
                // Protection found by the row extractor is reported the same way as protection
                // found by the import: no OCR and no pages are returned.
                if (protectedPdf) {
                    original.Protected = true;
                    return new PartOcrDocument { Source = source, Original = original };
                }
                cancel.ThrowIfCancellationRequested();
                // OCR runs for the PDF as well. The merge loop below compares each page's OCR text
                // with the native rows of that page.
                CompanyLocalDocument.ReadOcr(source, cancel);
                if (bounded) source.Warnings.Add("Text PDF extraction reached its work limit. Review the original for missing rows.");
            } else {
                if (!PartListImageInput.IsSupportedFile(full)) throw new InvalidDataException(ImportedPartText.K("img.choose"));
                // The picture's pages are added first. OCR and the sideways check run after
                // renderingIncomplete is set.
                CompanyLocalDocument.AddImagePages(source, full);
            }
            // Example: a three-page PDF whose page 2 has no native rows sets this to true. That
            // PDF cannot take the native-only return and goes through FromPages.
            bool renderingIncomplete = !pdf || source.Pages.Any(page => !rows.Any(row => row.Page == page.Number));
            if (!pdf) {
                CompanyLocalDocument.ReadOcr(source, cancel);
                TurnIfSideways(source, cancel);
            }
            cancel.ThrowIfCancellationRequested();
            bool mixed = false;
            foreach (CompanySourcePage page in source.Pages) {
                // Pages with native PDF text keep that text, plus any OCR lines that are not
                // found at the same position in the native text (marked for review below).
                List<PdfRow> pageRows = rows.Where(row => row.Page == page.Number).ToList();
                if (pageRows.Count > 0) {
                    // Native rows are turned into boxes in the OCR layout. Y is flipped against
                    // the page height and clamped at 0, X is the leftmost cell, the width runs to
                    // the rightmost cell end, and the height is at least 12. Example: page height
                    // 800, row Y 700, size 10 gives Y 90 and Height 13.5.
                    List<CompanySourceText> native = pageRows.Select(row => new CompanySourceText {
                        Page = row.Page, X = row.Cells.Count > 0 ? row.Cells.Min(cell => cell.X) : 0,
                        Y = Math.Max(0, page.Height - row.Y - row.Size), Width = row.Cells.Count > 0 ?
                            row.Cells.Max(cell => cell.X2) - row.Cells.Min(cell => cell.X) : 0,
                        Height = Math.Max(12, row.Size * 1.35), Size = row.Size, Text = row.Text
                    }).ToList();
                    // Keys compare ordinally after the whitespace is normalised, so a change in
                    // letter case is enough to keep an OCR line as extra text.
                    var nativeCandidates = native.GroupBy(text => EvidenceKey(text.Text)).ToDictionary(
                        group => group.Key, group => group.ToList(), StringComparer.Ordinal);
                    List<CompanySourceText> harvest = new List<CompanySourceText>();
                    // Exact text alone is not enough to drop an OCR line; it must also sit at the
                    // same position as the native text.
                    foreach (CompanySourceText text in page.Text) {
                        cancel.ThrowIfCancellationRequested();
                        List<CompanySourceText> others;
                        // An OCR line is dropped only when some native box has the same normalised
                        // text and also passes SameSourcePosition. Every other OCR line is kept as
                        // harvest.
                        if (nativeCandidates.TryGetValue(EvidenceKey(text.Text), out others) &&
                            others.Any(textNative => SameSourcePosition(textNative, text))) continue;
                        harvest.Add(text);
                    }
                    if (harvest.Count > 0) {
                        mixed = true;
                        source.Warnings.Add("Page " + (page.Number + 1) + " contains native PDF text and additional OCR text. Both are preserved; review duplicates and discrepancies against the original.");
                    }
                    // The merged page is reordered top to bottom, then left to right, which is the
                    // order VisualRows later relies on for stable ties.
                    page.Text.Clear(); page.Text.AddRange(native.Concat(harvest).OrderBy(text => text.Y).ThenBy(text => text.X));
                } else if (page.Text.Count == 0) {
                    source.Warnings.Add("Page " + (page.Number + 1) + ": blank or unreadable. Check the original orientation and enter any missing references manually.");
                }
            }
            // This is the same test as OcrMissing. When OCR could not run, the native-text pages
            // were never checked for scanned content.
            if (pdf && source.Warnings.Any(w => w.IndexOf("OCR unavailable", StringComparison.OrdinalIgnoreCase) >= 0 || w.IndexOf("No installed Windows OCR language", StringComparison.OrdinalIgnoreCase) >= 0))
                source.Warnings.Add("Supplemental OCR could not verify native-text pages for scanned content. Check the original pages manually; native text alone may omit an invoice body.");
            // The native-only path needs a PDF with native rows on every page, no review flag from
            // the import and no extra OCR text on any page.
            if (pdf && !renderingIncomplete && !original.OcrReviewNeeded && !mixed) {
                // Clean native-text PDFs keep the original text import.
                PartOcrDocument nativeOnly = new PartOcrDocument { Source = source, Original = original };
                nativeOnly.Warnings.AddRange(source.Warnings);
                if (source.Pages.Count == 0) nativeOnly.Warnings.Add("Local PDF page preview unavailable: scanned pages in a mixed PDF may be missing. The original text import was preserved.");
                return nativeOnly;
            }
            // FromPages creates its own document. That document's Source is disposed and replaced
            // by the shared source, so one owner holds the page images and warnings.
            PartOcrDocument d = FromPages(source.Pages, cancel);
            d.Source.Dispose(); d.Source = source; d.Original = original;
            d.Warnings.AddRange(source.Warnings);
            d.Warnings.Add("Review every included reference against the original. OCR can misread rotated, faint or unsupported text. Only the first 12 pages are processed; blank or missing pages never imply zero items.");
            return d;
        } catch { source.Dispose(); throw; }
    }
    /// <summary>
    /// Collapses each whitespace run to one space and trims; null gives "". Example: "A  12\tB "
    /// becomes "A 12 B".
    /// </summary>
    static string EvidenceKey(string text) { return Regex.Replace(text ?? "", @"\s+", " ").Trim(); }
    /// <summary>
    /// The vertical overlap must cover at least 60% of the shorter box, and the left edges must lie
    /// within the larger of 6 and half the bigger font size. Example: native Y 100, H 13.5 and OCR
    /// Y 102, H 12 overlap by 11.5, which is at least 7.2; with size 10 the X tolerance is 6.
    /// </summary>
    static bool SameSourcePosition(CompanySourceText native, CompanySourceText ocr) {
        // Be conservative: repeated labels elsewhere on the page are kept as extra OCR rows.
        double overlap = Math.Min(native.Y + native.Height, ocr.Y + ocr.Height) -
                         Math.Max(native.Y, ocr.Y);
        double spanHeight = Math.Min(native.Height, ocr.Height);
        double xTol = Math.Max(6, Math.Max(native.Size, ocr.Size) * 0.5);
        return spanHeight > 0 && overlap >= spanHeight * 0.6 && Math.Abs(native.X - ocr.X) <= xTol;
    }
    /// <summary>
    /// Detects an OCR failure only by these warning phrases, so the wording of the OCR warnings
    /// must keep them.
    /// </summary>
    static bool OcrMissing(IEnumerable<string> warnings) {
        return warnings.Any(w => w.IndexOf("OCR unavailable", StringComparison.OrdinalIgnoreCase) >= 0 ||
            w.IndexOf("No installed Windows OCR language", StringComparison.OrdinalIgnoreCase) >= 0);
    }
    /// <summary>
    /// good adds the digit count of each candidate that matches PlainNumber; bad counts each
    /// candidate that does not. Example: candidates "AB1234" and "ab12" give good 4 and bad 1. Null
    /// text items count as empty lines.
    /// </summary>
    internal static void ReadingQuality(IEnumerable<CompanySourcePage> pages, out int good, out int bad) {
        good = 0; bad = 0;
        foreach (CompanySourcePage page in pages) foreach (CompanySourceText text in page.Text) {
            string line = text == null ? "" : (text.Text ?? "");
            if (line.Length > MaxLineChars || Metadata.IsMatch(line)) continue;
            foreach (string n in NumbersIn(line)) {
                if (PlainNumber.IsMatch(n)) good += n.Count(char.IsDigit); else bad++;
            }
        }
    }
    /// <summary>
    /// Each bad candidate costs three digits. Example: good 10 and bad 2 give 4.
    /// </summary>
    internal static int QualityScore(int good, int bad) { return good - 3 * bad; }
    /// <summary>Local-only upright fallback for turned phone or scanner images.</summary>
    static void TurnIfSideways(CompanyInvoiceProposal source, System.Threading.CancellationToken cancel) {
        // Turning is skipped when there is nothing to turn, no temporary folder to write turned
        // copies into, or no OCR to read them.
        if (source.Pages.Count == 0 || source.TemporaryFolder == "" || OcrMissing(source.Warnings)) return;
        var tries = new List<KeyValuePair<CompanySourcePage, int>>();
        // Only pages whose image file still exists get candidates; each such page may add one to
        // three turns.
        foreach (CompanySourcePage page in source.Pages) if (!string.IsNullOrEmpty(page.ImagePath) && File.Exists(page.ImagePath))
            foreach (int turn in TurnsToTry(page)) tries.Add(new KeyValuePair<CompanySourcePage, int>(page, turn));
        if (tries.Count == 0) return;
        // The list runs parallel to tries. A null result means rendering failed, and every page
        // keeps its original reading.
        List<CompanySourcePage> turned = ReadTurns(source, tries, cancel);
        if (turned == null) return;
        List<int> fixedPages = new List<int>();
        foreach (CompanySourcePage page in source.Pages) {
            List<CompanySourcePage> candidates = new List<CompanySourcePage>();
            // Candidates are matched to the page by reference identity, so the tries and the pages
            // must be the same objects.
            for (int i = 0; i < tries.Count; i++) {
                if (ReferenceEquals(tries[i].Key, page) && turned[i] != null) candidates.Add(turned[i]);
            }
            if (candidates.Count == 0) continue;
            // BestTurn returns -1 when no turn beats the upright reading, and the page is then
            // left untouched.
            int best = BestTurn(page, candidates);
            if (best >= 0 && File.Exists(candidates[best].ImagePath)) {
                CompanySourcePage t = candidates[best];
                // The page adopts the turned image, its size and its text. Page numbers are
                // rewritten because ReadTurns numbers pages from 0 inside each OCR batch.
                page.ImagePath = t.ImagePath; page.Width = t.Width; page.Height = t.Height;
                page.Text.Clear();
                foreach (CompanySourceText text in t.Text) { text.Page = page.Number; page.Text.Add(text); }
                fixedPages.Add(page.Number + 1);
            }
        }
        // A single picture gets one unnumbered warning; multi-page sources get one warning per
        // turned page, using 1-based numbers.
        if (source.Pages.Count == 1) { if (fixedPages.Count > 0) source.Warnings.Add("The picture was turned to read it."); }
        else foreach (int page in fixedPages) source.Warnings.Add("Page " + page.ToString(CultureInfo.InvariantCulture) + " was turned to read it.");
    }
    /// <summary>
    /// A page with no number candidates but at least three lines holding two words of three or more
    /// letters reads as upright prose and gets no turns. Fewer than 5 good digits or any bad
    /// candidate tries 90, 180 and 270. Otherwise only 180 is tried. Example: good 8 and bad 0 give
    /// {180}.
    /// </summary>
    internal static int[] TurnsToTry(CompanySourcePage page) {
        int good, bad; ReadingQuality(new[] { page }, out good, out bad);
        if (good == 0 && bad == 0 && page.Text.Count(t => t != null && Regex.IsMatch(t.Text ?? "", @"\p{L}{3,}\s+\p{L}{3,}")) >= 3) return new int[0];
        return good < 5 || bad != 0 ? new[] { 90, 180, 270 } : new[] { 180 };
    }
    /// <summary>
    /// The upright score is the baseline. A turn wins only with at least 5 good digits and a
    /// strictly higher score, so ties keep the earlier candidate or the upright page. Example:
    /// upright 3 good and 1 bad scores 0; a turn with 12 good and 0 bad scores 12 and is chosen.
    /// </summary>
    internal static int BestTurn(CompanySourcePage page, IList<CompanySourcePage> turns) {
        int g, b; ReadingQuality(new[] { page }, out g, out b); int best = QualityScore(g, b), index = -1;
        for (int i = 0; i < turns.Count; i++) {
            int a, c; ReadingQuality(new[] { turns[i] }, out a, out c); int score = QualityScore(a, c);
            if (a < 5 || score <= best) continue; best = score; index = i;
        }
        return index;
    }
    internal static List<CompanySourcePage> ReadTurns(CompanyInvoiceProposal source, IList<KeyValuePair<CompanySourcePage, int>> tries, System.Threading.CancellationToken cancel) {
        // Turned copies of the page images are rendered in process.
        CompanySourcePage[] turned = new CompanySourcePage[tries.Count];
        List<int> rendered = new List<int>();
        try {
            // Tries are grouped by page so each image is decoded once. The original index is kept
            // so each result lands in its slot of the parallel array.
            foreach (var g in tries.Select((item, index) => new { item, index }).GroupBy(x => x.item.Key)) {
                CompanySourcePage page = g.Key;
                using (Image sourceImage = Image.FromFile(page.ImagePath)) {
                    // Images above 24 million pixels are skipped, and their slots stay null.
                    if ((long)sourceImage.Width * sourceImage.Height > 24000000L) continue;
                    foreach (var x in g) {
                        cancel.ThrowIfCancellationRequested();
                        int turn = x.item.Value;
                        // Example: page number 0 with turn 90 asks FrameFile for the name
                        // "turned-01-90".
                        string output = CompanyLocalDocument.FrameFile(source, "turned-" + (page.Number + 1).ToString("00", CultureInfo.InvariantCulture) + "-" + turn.ToString(CultureInfo.InvariantCulture));
                        using (Bitmap bmp = new Bitmap(sourceImage)) {
                            // GDI+ rotates clockwise.
                            bmp.RotateFlip(turn == 180 ? RotateFlipType.Rotate180FlipNone : (turn == 90 ? RotateFlipType.Rotate90FlipNone : RotateFlipType.Rotate270FlipNone));
                            bmp.Save(output, ImageFormat.Png);
                        }
                        // These placeholders hold only a number and an image path; their text is
                        // filled in by the OCR batches below.
                        turned[x.index] = new CompanySourcePage { Number = page.Number, ImagePath = output };
                        rendered.Add(x.index);
                    }
                }
            }
        } catch (ArgumentException) { return null; }
         catch (OutOfMemoryException) { return null; }
         catch (System.Runtime.InteropServices.ExternalException) { return null; }
         catch (IOException) { return null; }
        if (rendered.Count == 0) return null;
        // Read the turned candidates through the normal local OCR route in batches of at most
        // MaxPages, then map them back to their candidates.
        for (int start = 0; start < rendered.Count; start += MaxPages) {
            List<int> indexes = rendered.Skip(start).Take(MaxPages).ToList();
            // The batch uses the caller's temporary folder. Its SourcePath is the first turned
            // image of the batch.
            var candidate = new CompanyInvoiceProposal { SourcePath = turned[indexes[0]].ImagePath, TemporaryFolder = source.TemporaryFolder };
            // Batch pages are numbered 0 to n-1 so each OCR result maps back through indexes[i].
            for (int i = 0; i < indexes.Count; i++) candidate.Pages.Add(new CompanySourcePage { Number = i, ImagePath = turned[indexes[i]].ImagePath });
            CompanyLocalDocument.ReadOcr(candidate, cancel);
            cancel.ThrowIfCancellationRequested();
            for (int i = 0; i < indexes.Count; i++) {
                // A page that the OCR batch does not return keeps its text-less placeholder. It
                // scores 0 good digits and can never win in BestTurn.
                CompanySourcePage read = candidate.Pages.FirstOrDefault(p => p.Number == i);
                if (read != null) turned[indexes[i]] = read;
            }
        }
        return turned.ToList();
    }

    /// <summary>
    /// Text holding a tab is treated as already joined cells and is never merged with neighbours as
    /// one box.
    /// </summary>
    static bool Boxed(CompanySourceText t) { return t != null && t.Height > 0 && t.Width > 0 && (t.Text ?? "").IndexOf('\t') < 0; }
    /// <summary>
    /// Boxes without a height use their Y as the centre.
    /// </summary>
    static double Centre(CompanySourceText t) { return t.Height > 0 ? t.Y + t.Height / 2d : t.Y; }
    /// <summary>
    /// Boxes are sorted by vertical centre, with ties kept in their original order. A box joins the
    /// last row only when it and all the row's boxes are boxed, it overlaps each member
    /// horizontally by at most 30% of the narrower width, and its centre lies within half the
    /// smallest height of the row's mean centre. Example: row centre 100, height 12; a box centred
    /// at 104 joins, one at 107 starts a new row.
    /// </summary>
    internal static List<List<CompanySourceText>> VisualRows(IList<CompanySourceText> texts) {
        var rows = new List<List<CompanySourceText>>();
        foreach (CompanySourceText t in texts.Select((text, index) => new { text, index })
            .Where(x => x.text != null).OrderBy(x => Centre(x.text)).ThenBy(x => x.index).Select(x => x.text)) {
            var row = rows.Count == 0 ? null : rows[rows.Count - 1];
            if (row != null && Boxed(t) && row.All(Boxed)) {
                double rowY = row.Average(x => Centre(x)), h = Math.Min(t.Height, row.Min(x => x.Height));
                if (row.All(x => Math.Min(x.X + x.Width, t.X + t.Width) - Math.Max(x.X, t.X) <= .30 * Math.Min(x.Width, t.Width)) && Math.Abs(Centre(t) - rowY) < h / 2) {
                    row.Add(t); continue;
                }
            }
            rows.Add(new List<CompanySourceText> { t });
        }
        foreach (var r in rows) if (r.Count > 1) r.Sort((x, y) => x.X.CompareTo(y.X));
        return rows;
    }
    /// <summary>
    /// The column fields are indexes into Cells; -1 means the heading has no such column.
    /// </summary>
    sealed class Heading { public List<CompanySourceText> Cells; public int Reference = -1, Quantity = -1, Name = -1, Brand = -1; }
    /// <summary>
    /// A heading needs at least two boxed cells and exactly one reference header cell. A second
    /// reference header cell disqualifies the row.
    /// </summary>
    static Heading HeadingOf(List<CompanySourceText> row) {
        if (row.Count < 2 || !row.All(Boxed)) return null;
        int refIndex = -1;
        for (int i = 0; i < row.Count; i++) if (InvoiceImport.IsRefHeader(row[i].Text)) { if (refIndex >= 0) return null; refIndex = i; }
        if (refIndex < 0) return null;
        string[] c = row.Select(x => (x.Text ?? "").Trim()).ToArray();
        return new Heading {
            Cells = row, Reference = refIndex,
            Quantity = ImportedPartAdapter.Column(c, @"^(qty\.?|qt[ée]\.?|quantity|quantit[ée]|menge|cantidad|数量)$"),
            Name = ImportedPartAdapter.Column(c, @"^(description|designation|d[ée]signation|name|libell[ée]|bezeichnung|descripci[oó]n|品名)$"),
            Brand = ImportedPartAdapter.Column(c, @"^(brand|make|manufacturer|marque|marke|marca|品牌)$")
        };
    }
    /// <summary>
    /// A cell goes to the heading column it overlaps most. With no positive overlap it goes to the
    /// column whose centre is nearest its own. Example: columns 0-100 and 100-200 with a cell
    /// spanning 90-150 overlap by 10 and 50, so it goes to column 1.
    /// </summary>
    static int ColumnOf(Heading h, CompanySourceText c) {
        int best = -1; double overlap = 0;
        for (int i = 0; i < h.Cells.Count; i++) {
            CompanySourceText o = h.Cells[i];
            double ov = Math.Min(c.X + c.Width, o.X + o.Width) - Math.Max(c.X, o.X);
            if (ov > overlap) { overlap = ov; best = i; }
        }
        if (best >= 0) return best;
        double cx = c.X + c.Width / 2; double bestDist = double.MaxValue;
        for (int i = 0; i < h.Cells.Count; i++) {
            CompanySourceText o = h.Cells[i]; double d = Math.Abs(cx - (o.X + o.Width / 2));
            if (d < bestDist) { bestDist = d; best = i; }
        }
        return best;
    }
    /// <summary>
    /// The cap counts every line already in the document, heading lines included, across all pages.
    /// </summary>
    static PartOcrLine NewLine(PartOcrDocument d, int page, int number, string text) {
        if (d.Lines.Count >= MaxLines) throw new InvalidDataException(ImportedPartText.K("file.tooMuch"));
        PartOcrLine l = new PartOcrLine(page, number, text); d.Lines.Add(l); return l;
    }
    /// <summary>
    /// Quantity labels and document numbers are blanked before candidates are taken. Only
    /// candidates of at most 200 characters that occur verbatim in the unmodified text are kept, so
    /// a blanking cannot join two pieces into a new reference. Duplicates are removed ordinally.
    /// </summary>
    static List<string> NumbersIn(string text) {
        return InvoiceImport.Candidates(DocumentNumber.Replace(QuantityLabel.Replace(text ?? "", " "), " "), true).Where(x => x.Length <= 200 && (text ?? "").Contains(x)).Distinct(StringComparer.Ordinal).ToList();
    }
    /// <summary>
    /// At most eight alternatives are listed. The text starts with a space because it is appended
    /// to an existing warning.
    /// </summary>
    static string Several(List<string> candidates) { return " Multiple references: " + string.Join(" | ", candidates.Take(8).ToArray()) + ". Choose one."; }
    /// <summary>Adds review hints for uncertain characters or a missing reference.</summary>
    static void Finish(PartOcrLine line) {
        // These letters are only flagged, never replaced by digits, so the reference stays exactly
        // as it was read.
        if (line.Reference.IndexOfAny(new[] { 'O', 'o', 'I', 'l' }) >= 0) line.Warning += " Check O/0 and I/1 against the original; characters were preserved.";
        if (line.Reference == "") line.Warning += " No unique reference suggested; edit manually or leave excluded.";
        line.Warning = line.Warning.Trim();
    }
    /// <summary>
    /// Quantity comes from text, while references come only from referenceText, which can be a
    /// single cell of the row. A quantity warning replaces the warning; later warnings are appended
    /// to it.
    /// </summary>
    static void Suggest(PartOcrLine line, string text, string referenceText) {
        var m = QuantityLabel.Matches(text);
        if (m.Count == 1) {
            string value = m[0].Groups[1].Success ? m[0].Groups[1].Value : m[0].Groups[2].Value;
            // The value is taken from whichever label group matched, Latin or CJK.
            if (ValidQuantity(value)) line.Quantity = value; else line.Warning = "Ambiguous quantity; enter a clear decimal value.";
        } else if (m.Count > 1) line.Warning = "Multiple quantities; enter one reviewed value.";
        // Metadata rows are never converted into references.
        var candidates = Metadata.IsMatch(text) ? new List<string>() : NumbersIn(referenceText);
        // With one candidate it is suggested; with several, the line only lists them, so the
        // reviewer must pick one.
        if (candidates.Count == 1) line.Reference = candidates[0]; else if (candidates.Count > 1) line.Warning += Several(candidates);
        Finish(line);
    }
    /// <summary>
    /// Returns false without adding a line when the row is not fully boxed, is metadata, or has no
    /// candidate in the reference column. The caller then falls back to AddRowLines.
    /// </summary>
    static bool AddTableLine(PartOcrDocument d, int page, ref int lineNo, List<CompanySourceText> row, Heading h) {
        if (!row.All(Boxed)) return false;
        string[] cells = new string[h.Cells.Count];
        // Several boxes that fall into one column are joined with spaces in left-to-right order.
        // Columns that no box reaches stay null.
        foreach (CompanySourceText c in row) { int i = ColumnOf(h, c); cells[i] = ((cells[i] ?? "") + " " + (c.Text ?? "").Trim()).Trim(); }
        string text = string.Join("\t", row.Select(x => (x.Text ?? "").Trim()).ToArray());
        if (Metadata.IsMatch(text)) return false;
        List<string> references = NumbersIn(cells[h.Reference] ?? "");
        if (references.Count == 0) return false;
        PartOcrLine L = NewLine(d, page, ++lineNo, text);
        // With a quantity column, an empty cell leaves the quantity blank without a warning.
        // Without one, the row text is searched for a single labelled quantity, as in Suggest.
        if (h.Quantity >= 0) {
            string q = (cells[h.Quantity] ?? "").Trim();
            if (q != "") {
                if (ValidQuantity(q)) L.Quantity = q; else L.Warning = "Ambiguous quantity; enter a clear decimal value.";
            }
        } else {
            var m = QuantityLabel.Matches(text);
            if (m.Count == 1) {
                string value = m[0].Groups[1].Success ? m[0].Groups[1].Value : m[0].Groups[2].Value;
                if (ValidQuantity(value)) L.Quantity = value; else L.Warning = "Ambiguous quantity; enter a clear decimal value.";
            } else if (m.Count > 1) L.Warning = "Multiple quantities; enter one reviewed value.";
        }
        // Reaching this line means at least one reference candidate exists, so the else branch
        // always means several.
        if (references.Count == 1) L.Reference = references[0]; else L.Warning += Several(references);
        if (h.Name >= 0) L.Description = cells[h.Name] ?? "";
        if (h.Brand >= 0) L.Brand = cells[h.Brand] ?? "";
        Finish(L);
        return true;
    }
    /// <summary>
    /// The cell must start with a candidate followed by the end or whitespace. Example: "AB12
    /// filter" with candidate "AB12" is true; "AB123" with candidate "AB12" is false.
    /// </summary>
    static bool BeginsWithNumber(string cell, List<string> candidates) {
        return candidates.Any(c => cell.StartsWith(c, StringComparison.Ordinal) && (cell.Length == c.Length || char.IsWhiteSpace(cell[c.Length])));
    }
    /// <summary>
    /// A lone box, or a row with unboxed items, gives one line per item, and the item's whole text
    /// is searched for the reference.
    /// </summary>
    static void AddRowLines(PartOcrDocument d, int page, ref int lineNo, List<CompanySourceText> row) {
        if (row.Count == 1 || !row.All(Boxed)) {
            foreach (CompanySourceText c in row) { PartOcrLine l = NewLine(d, page, ++lineNo, c.Text ?? ""); Suggest(l, l.OriginalText, l.OriginalText); }
            return;
        }
        List<string> cells = row.Select(x => (x.Text ?? "").Trim()).ToList();
        string text = string.Join("\t", cells.ToArray());
        var refs = new List<int>();
        // A row whose joined text starts with a metadata label yields no reference cells at all;
        // otherwise only individual metadata cells are skipped.
        if (!Metadata.IsMatch(text)) for (int i = 0; i < cells.Count; i++) {
            if (Metadata.IsMatch(cells[i])) continue;
            List<string> hit = NumbersIn(cells[i]);
            // After the first reference cell, a cell only starts a further reference when it
            // begins with a candidate and is not a short plain number.
            if (hit.Count > 0 && (refs.Count <= 0 || !Regex.IsMatch(cells[i], @"^\d{1,6}$") && BeginsWithNumber(cells[i], hit))) refs.Add(i);
        }
        // With no reference cell, the joined row is still kept as a line, and Finish marks it as
        // lacking a reference.
        if (refs.Count <= 1) { PartOcrLine l = NewLine(d, page, ++lineNo, text); Suggest(l, text, refs.Count == 1 ? cells[refs[0]] : ""); return; }
        // Several reference cells in one row become separate reviewable rows.
        for (int i = 0; i < refs.Count; i++) {
            // The first part starts at cell 0 so cells before the first reference stay with it.
            // Example: refs {1, 3} in five cells give parts of cells 0-2 and 3-4.
            int from = i == 0 ? 0 : refs[i];
            int to = i + 1 < refs.Count ? refs[i + 1] : cells.Count;
            string part = string.Join("\t", cells.Skip(from).Take(to - from).ToArray());
            PartOcrLine l = NewLine(d, page, ++lineNo, part);
            Suggest(l, part, cells[refs[i]]);
        }
    }
    /// <summary>
    /// The current heading carries over from page to page until a new heading row replaces it. Line
    /// numbers restart at 1 on every page.
    /// </summary>
    public static PartOcrDocument FromPages(IEnumerable<CompanySourcePage> pages, System.Threading.CancellationToken cancel) {
        PartOcrDocument d = new PartOcrDocument { NeedsReview = true };
        int pageCount = 0, lineCount = 0, total = 0;
        Heading table = null;
        foreach (CompanySourcePage page in pages) {
            cancel.ThrowIfCancellationRequested();
            // Both the number of pages and each page's own number are bounded, so page numbers
            // must already be 0-based.
            if (++pageCount > MaxPages || page.Number < 0 || page.Number >= MaxPages) throw new InvalidDataException(ImportedPartText.K("file.pages"));
            int pageLine = 0;
            // The whole page is measured before any parsing. The per-item count, the per-item
            // length and a running total of 4,000,000 characters across all pages are enforced.
            foreach (CompanySourceText t in page.Text) {
                cancel.ThrowIfCancellationRequested();
                string s = t == null ? "" : (t.Text ?? "");
                total += s.Length;
                if (++lineCount > MaxLines || s.Length > MaxLineChars || total > 4000000) throw new InvalidDataException(ImportedPartText.K("file.tooMuch"));
            }
            foreach (List<CompanySourceText> row in VisualRows(page.Text)) {
                cancel.ThrowIfCancellationRequested();
                Heading h = HeadingOf(row);
                // The heading row is emitted as a line. It has no reference, so Finish adds the
                // missing-reference warning.
                if (h != null) { table = h; PartOcrLine header = NewLine(d, page.Number, ++pageLine, string.Join("\t", row.Select(x => (x.Text ?? "").Trim()).ToArray())); Finish(header); continue; }
                if (table == null || !AddTableLine(d, page.Number, ref pageLine, row, table)) AddRowLines(d, page.Number, ref pageLine, row);
            }
        }
        // An empty result gets a warning only; no placeholder lines are created.
        if (d.Lines.Count == 0) d.Warnings.Add("No readable text found. Check the original, rotate or crop it locally, or enter references manually. No quantity or reference was invented.");
        return d;
    }
    /// <summary>
    /// Blank means "no quantity" and passes; null fails. The value needs no leading zeros, up to
    /// ten integer digits and up to six decimals. One to three digits, a separator and exactly
    /// three digits are refused as a possible thousands separator: "1,500" fails, "1,50" becomes
    /// 1.5, and "1.2345" passes.
    /// </summary>
    public static bool ValidQuantity(string text) {
        if (text == "") return true;
        if (text == null || !Regex.IsMatch(text, @"^(?:0|[1-9]\d{0,9})(?:[.,]\d{1,6})?$") || Regex.IsMatch(text, @"^\d{1,3}[.,]\d{3}$")) return false;
        decimal value;
        // Parse with a fixed invariant decimal point instead of the current culture.
        return decimal.TryParse(text.Replace(',', '.'), NumberStyles.AllowDecimalPoint,
            CultureInfo.InvariantCulture, out value) && value <= 1000000000M;
    }
    /// <summary>
    /// Every line's original text goes into RawLines, but only included lines are validated and
    /// emitted. The first invalid included line throws and stops the whole result.
    /// </summary>
    public static ImportResult Reviewed(PartOcrDocument document) {
        ImportResult result = new ImportResult();
        int imported = 0;
        foreach (PartOcrLine l in document.Lines) {
            result.RawLines.Add(l.OriginalText);
            if (!l.Included) continue;
            string reference = (l.Reference ?? "").Trim();
            // A reference must start with a letter or digit, hold at least one digit, and use only
            // letters, digits, spaces, dot, slash, underscore and hyphen. This rules out tabs and
            // line breaks, which would break the tab-separated output.
            if (reference.Length == 0 || reference.Length > 200 || !Regex.IsMatch(reference, @"^[\p{L}\p{N}][\p{L}\p{N} ./_-]*$") || !reference.Any(char.IsDigit))
                throw new InvalidDataException("Select a reference containing a number, without line breaks, control characters or column separators (page " + (l.Page + 1) + ", line " + l.Number + ").");
            if (!ValidQuantity(l.Quantity)) throw new InvalidDataException("Quantity must be blank or a clear nonnegative decimal up to 1,000,000,000 with at most six decimal places. Three decimal digits after a separator are ambiguous; enter an unambiguous value.");
            // Included lines are numbered from 1 in document order. The number and the reference
            // are joined by a tab.
            result.Lines.Add("#" + (++imported).ToString(CultureInfo.InvariantCulture) + "\t" + reference);
            result.CellLines.Add(reference);
        }
        return result;
    }
}
}
