using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Exceptions;

namespace ValroLor
{
    /// <summary>
    /// The text of a PDF with where it stands: the letters PdfPig finds on each page, gathered
    /// into lines (PdfRow), words and cells. Nothing is guessed from pictures: a scanned page
    /// simply has no rows.
    /// </summary>
    public static class PdfText
    {
        // The work one read may take: pages, and letters over all pages.
        public const int MaxPages = 500;
        public const int MaxLetters = 2000000;

        /// <summary>
        /// Rows of every page, top to bottom. scanned: the file has no text at all but a page that
        /// is one picture over most of it (a scan, which OCR can read); protectedPdf: it is
        /// encrypted and cannot be opened without a password (no rows); partial: the work limit
        /// stopped the read, or a page could not be read.
        /// </summary>
        public static List<PdfRow> Rows(string path, out bool scanned, out bool protectedPdf, out bool partial)
        {
            scanned = protectedPdf = partial = false;
            var rows = new List<PdfRow>();
            byte[] bytes = InvoiceImport.ReadShared(path, InvoiceImport.Budget);
            PdfDocument doc;
            try { doc = Open(bytes); }
            catch (PdfDocumentEncryptedException) { protectedPdf = true; return rows; }
            catch (OutOfMemoryException) { throw new InvoiceImport.ReadProblem("invTooLarge"); }
            catch (Exception)
            {
                // A file that names an /Encrypt dictionary and will not open is a locked one, not
                // a damaged one.
                if (Encrypted(bytes)) { protectedPdf = true; return rows; }
                throw new InvoiceImport.ReadProblem("invDamaged");
            }
            using (doc)
            {
                int pages, letters = 0;
                bool pictures = false;
                try { pages = doc.NumberOfPages; }
                catch (Exception) { throw new InvoiceImport.ReadProblem("invDamaged"); }
                for (int i = 1; i <= pages; i++)
                {
                    if (i > MaxPages) { partial = true; break; }
                    Page page;
                    try { page = doc.GetPage(i); }
                    catch (PdfDocumentEncryptedException) { protectedPdf = true; return new List<PdfRow>(); }
                    catch (OutOfMemoryException) { partial = true; break; }
                    catch (Exception) { partial = true; continue; }
                    letters += page.Letters.Count;
                    if (letters > MaxLetters) { partial = true; break; }
                    rows.AddRange(PageRows(page, i - 1));
                    // A page without text that is one picture (as CompanyLocalDocument.ReadPages takes it for OCR).
                    IPdfImage picture = pictures || page.Letters.Count > 0 ? null : page.GetImages().OrderByDescending(x => x.Bounds.Width * x.Bounds.Height).FirstOrDefault();
                    pictures = pictures || (picture != null && picture.Bounds.Width * picture.Bounds.Height >= 0.5 * page.Width * page.Height);
                }
                scanned = rows.Count == 0 && pictures;
            }
            return rows;
        }

        /// <summary>
        /// The document, leniently parsed. A trailer that forgets its /Size (hand-made files) is
        /// given one, the highest object number plus one, and the file is opened again.
        /// </summary>
        internal static PdfDocument Open(byte[] bytes)
        {
            var options = new ParsingOptions { UseLenientParsing = true, ClipPaths = false };
            try { return PdfDocument.Open(bytes, options); }
            catch (PdfDocumentFormatException ex) when (ex.Message.Contains("/Size"))
            {
                Encoding latin = Encoding.GetEncoding(28591);
                string text = latin.GetString(bytes);
                int at = text.LastIndexOf("trailer", StringComparison.Ordinal);
                int open = at < 0 ? -1 : text.IndexOf("<<", at, StringComparison.Ordinal);
                if (open < 0) throw;
                long size = 0, number;
                foreach (Match m in Regex.Matches(text, @"(\d+)\s+\d+\s+obj\b"))
                    if (long.TryParse(m.Groups[1].Value, out number)) size = Math.Max(size, number);
                return PdfDocument.Open(latin.GetBytes(text.Substring(0, open + 2) + " /Size " + (size + 1) + text.Substring(open + 2)), options);
            }
        }

        private static bool Encrypted(byte[] bytes)
        {
            return Encoding.ASCII.GetString(bytes, Math.Max(0, bytes.Length - 65536), Math.Min(bytes.Length, 65536)).Contains("/Encrypt");
        }

        private sealed class Glyph
        {
            public double X, X2, Y, Size;
            public int Seq, Order;
            public string Text;
            public bool Space;
        }

        private static List<PdfRow> PageRows(Page page, int number)
        {
            double ox = 0, oy = 0;
            try { ox = page.MediaBox.Bounds.Left; oy = page.MediaBox.Bounds.Bottom; } catch (Exception) { }
            var glyphs = new List<Glyph>();
            int order = 0;
            foreach (Letter l in page.Letters)
            {
                order++;
                // Turned text (a stamp, a margin note) is not part of any line of the page.
                if (l.TextOrientation != TextOrientation.Horizontal) continue;
                double size = l.PointSize > 0 ? l.PointSize : l.GlyphRectangle.Height;
                if (!(size > 0)) size = 1;
                double x = l.StartBaseLine.X - ox, x2 = l.EndBaseLine.X - ox;
                if (x2 < x) { double t = x; x = x2; x2 = t; }
                glyphs.Add(new Glyph
                {
                    X = x, X2 = x2, Y = l.StartBaseLine.Y - oy, Size = size, Seq = l.TextSequence, Order = order,
                    Text = l.Value ?? "", Space = string.IsNullOrWhiteSpace(l.Value)
                });
            }
            // Lines: letters whose baselines lie within a third of the text height of each other,
            // top of the page first.
            var lines = new List<List<Glyph>>();
            List<Glyph> cur = null;
            double curY = 0, curSize = 0;
            foreach (Glyph g in glyphs.OrderByDescending(g => g.Y).ThenBy(g => g.Order))
            {
                if (cur != null && Math.Abs(g.Y - curY) <= 0.35 * Math.Max(g.Size, curSize)) { cur.Add(g); if (!g.Space) curSize = Math.Max(curSize, g.Size); continue; }
                cur = new List<Glyph> { g };
                curY = g.Y; curSize = g.Size;
                lines.Add(cur);
            }
            var rows = new List<PdfRow>();
            foreach (List<Glyph> line in lines)
            {
                List<Glyph> ink = line.Where(g => !g.Space).ToList();
                if (ink.Count == 0) continue;
                List<double> sizes = ink.Select(g => g.Size).OrderBy(s => s).ToList();
                var row = new PdfRow { Page = number, Size = sizes[sizes.Count / 2], Y = ink.Average(g => g.Y) };
                // Words: letters left to right, parted by a drawn space or by a gap of a fifth of
                // the text height. A letter drawn twice on itself (fake bold) counts once.
                PdfWord word = null;
                Glyph prev = null;
                foreach (Glyph g in line.OrderBy(g => g.X).ThenBy(g => g.Order))
                {
                    if (g.Space)
                    {
                        if (word != null) word.SpAfter = true;
                        word = null; prev = g;
                        continue;
                    }
                    if (prev != null && !prev.Space && prev.Text == g.Text && Math.Abs(prev.X - g.X) < 0.1 * row.Size) continue;
                    double gap = prev == null ? 0 : g.X - prev.X2;
                    if (word == null || gap > 0.2 * row.Size)
                    {
                        word = new PdfWord { X = g.X, X2 = g.X2, Op1 = g.Seq, Op2 = g.Seq, Text = g.Text };
                        row.Words.Add(word);
                    }
                    else
                    {
                        word.Text += g.Text;
                        word.X2 = Math.Max(word.X2, g.X2);
                        word.Op1 = Math.Min(word.Op1, g.Seq);
                        word.Op2 = Math.Max(word.Op2, g.Seq);
                    }
                    prev = g;
                }
                // Cells: words that stand closer than one text height.
                PdfCell cell = null;
                PdfWord last = null;
                foreach (PdfWord w in row.Words)
                {
                    if (cell == null || w.X - last.X2 >= row.Size)
                    {
                        cell = new PdfCell { X = w.X, X2 = w.X2, Text = w.Text };
                        row.Cells.Add(cell);
                    }
                    else
                    {
                        cell.Text += " " + w.Text;
                        cell.X2 = Math.Max(cell.X2, w.X2);
                    }
                    last = w;
                }
                row.Text = string.Join("\t", row.Cells.Select(c => c.Text).ToArray());
                rows.Add(row);
            }
            return rows;
        }
    }
}
