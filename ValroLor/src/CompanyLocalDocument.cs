using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Exceptions;

namespace ValroLor
{
    /// <summary>
    /// The pages of a local document as pictures, and the text read off those pictures: a photo
    /// or scan (each TIFF frame a page), or the scanned pages of a PDF. Working copies go to a
    /// temporary folder the proposal owns and removes when it is disposed. Text is read on this
    /// computer only, by the system's OCR engine (WindowsOcr); nothing leaves the PC.
    /// </summary>
    public static class CompanyLocalDocument
    {
        public const int MaxPages = 12;
        // Pictures above this many pixels are refused, as the clipboard reader refuses them.
        private const long MaxPixels = 32000000L;

        private static string Root
        {
            get { return Path.Combine(Path.GetTempPath(), "ValroLor", "local-documents"); }
        }

        /// <summary>Removes a temporary folder this class made; any other path is left alone.</summary>
        public static void CleanTemporary(string folder)
        {
            if (string.IsNullOrEmpty(folder)) return;
            try
            {
                string full = Path.GetFullPath(folder), root = Path.GetFullPath(Root) + Path.DirectorySeparatorChar;
                if (full.StartsWith(root, StringComparison.OrdinalIgnoreCase) && Directory.Exists(full)) Directory.Delete(full, true);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        private static string Folder(CompanyInvoiceProposal p)
        {
            if (string.IsNullOrEmpty(p.TemporaryFolder))
            {
                string folder = Path.Combine(Root, Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(folder);
                p.TemporaryFolder = folder;
            }
            return p.TemporaryFolder;
        }

        /// <summary>A new picture file of the proposal's temporary folder (PNG).</summary>
        public static string FrameFile(CompanyInvoiceProposal p, string name)
        {
            return Path.Combine(Folder(p), name + ".png");
        }

        private static bool FromPdf(CompanyInvoiceProposal p)
        {
            try { return !string.IsNullOrEmpty(p.SourcePath) && File.Exists(p.SourcePath) && PartOcrImport.IsPdf(p.SourcePath); }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }

        /// <summary>
        /// The picture as pages: one per frame of a TIFF (the first twelve), copied to PNG in the
        /// temporary folder. Page sizes are in points, from the picture's resolution.
        /// </summary>
        public static void AddImagePages(CompanyInvoiceProposal p, string path)
        {
            Image image;
            FileStream stream = InvoiceImport.OpenShared(path);
            try { image = Image.FromStream(stream); }
            catch (Exception ex) when (ex is ArgumentException || ex is OutOfMemoryException || ex is System.Runtime.InteropServices.ExternalException)
            {
                stream.Dispose();
                throw new InvalidDataException(ImportedPartText.K("img.unreadable"));
            }
            using (stream)
            using (image)
            {
                if ((long)image.Width * image.Height > MaxPixels) throw new InvalidDataException(ImportedPartText.K("img.tooBig"));
                int frames = 1;
                try { frames = Math.Max(1, image.GetFrameCount(FrameDimension.Page)); } catch (Exception) { frames = 1; }
                for (int i = 0; i < Math.Min(frames, MaxPages); i++)
                {
                    if (frames > 1) image.SelectActiveFrame(FrameDimension.Page, i);
                    string file = FrameFile(p, "page-" + (i + 1).ToString("00", CultureInfo.InvariantCulture));
                    float dx = image.HorizontalResolution > 1 ? image.HorizontalResolution : 96, dy = image.VerticalResolution > 1 ? image.VerticalResolution : 96;
                    using (var copy = new Bitmap(image))
                    {
                        copy.SetResolution(dx, dy);
                        copy.Save(file, ImageFormat.Png);
                        p.Pages.Add(new CompanySourcePage { Number = p.Pages.Count, ImagePath = file, Width = copy.Width * 72.0 / dx, Height = copy.Height * 72.0 / dy });
                    }
                }
                if (frames > MaxPages)
                    p.Warnings.Add("This TIFF has " + frames.ToString(CultureInfo.InvariantCulture) + " pages; the first " + MaxPages.ToString(CultureInfo.InvariantCulture) + " were read.");
            }
        }

        /// <summary>
        /// The pages of the proposal's PDF, with their sizes in points, the first twelve. A page
        /// that is a scan (one picture over most of it) gets that picture as its image, for the
        /// preview and for OCR.
        /// </summary>
        public static void ReadPages(CompanyInvoiceProposal p)
        {
            byte[] bytes = InvoiceImport.ReadShared(p.SourcePath, InvoiceImport.Budget);
            PdfDocument doc;
            try { doc = PdfText.Open(bytes); }
            catch (PdfDocumentEncryptedException) { return; }
            catch (Exception) { p.Warnings.Add("Local PDF page preview unavailable: the pages of this PDF could not be opened."); return; }
            using (doc)
            {
                int count = doc.NumberOfPages;
                for (int i = 0; i < Math.Min(count, MaxPages); i++)
                {
                    if (p.Pages.Any(x => x.Number == i)) continue;
                    var page = new CompanySourcePage { Number = i };
                    p.Pages.Add(page);
                    try
                    {
                        Page pdf = doc.GetPage(i + 1);
                        page.Width = pdf.Width;
                        page.Height = pdf.Height;
                        IPdfImage picture = pdf.GetImages().OrderByDescending(x => x.Bounds.Width * x.Bounds.Height).FirstOrDefault();
                        if (picture == null || picture.Bounds.Width * picture.Bounds.Height < 0.5 * pdf.Width * pdf.Height) continue;
                        byte[] png;
                        string file = FrameFile(p, "page-" + (i + 1).ToString("00", CultureInfo.InvariantCulture));
                        if (picture.TryGetPng(out png)) File.WriteAllBytes(file, png);
                        else
                        {
                            // A JPEG scan is kept as the JPEG it is.
                            byte[] raw = picture.RawMemory.ToArray();
                            if (raw.Length < 3 || raw[0] != 0xFF || raw[1] != 0xD8 || raw[2] != 0xFF) continue;
                            file = Path.ChangeExtension(file, ".jpg");
                            File.WriteAllBytes(file, raw);
                        }
                        page.ImagePath = file;
                    }
                    catch (Exception ex) when (!(ex is OutOfMemoryException))
                    {
                        p.Warnings.Add("Page " + (i + 1).ToString(CultureInfo.InvariantCulture) + ": the page could not be prepared for reading.");
                    }
                }
                if (count > MaxPages)
                    p.Warnings.Add("Preview/OCR limited to the first " + MaxPages.ToString(CultureInfo.InvariantCulture) + " pages; the PDF has " + count.ToString(CultureInfo.InvariantCulture) + ".");
            }
        }

        public static void ReadOcr(CompanyInvoiceProposal p)
        {
            ReadOcr(p, CancellationToken.None);
        }

        /// <summary>
        /// Reads the text of every page that has a picture, line by line; the parts of a line
        /// that stand apart (table cells) become texts of their own, placed in page points from
        /// the top left. A PDF proposal without pages gets its pages first. What cannot be read is
        /// said in the proposal's warnings.
        /// </summary>
        public static void ReadOcr(CompanyInvoiceProposal p, CancellationToken cancel)
        {
            bool pdf = FromPdf(p);
            if (p.Pages.Count == 0 && pdf) ReadPages(p);
            List<CompanySourcePage> pages = p.Pages.Where(x => !string.IsNullOrEmpty(x.ImagePath) && File.Exists(x.ImagePath)).ToList();
            if (pages.Count == 0) return;
            bool noEngine;
            string languages = WindowsOcr.Languages(out noEngine);
            if (languages == null)
            {
                p.Warnings.Add(noEngine ? "Local OCR unavailable: this computer has no text recognizer for pictures."
                    : "No installed Windows OCR language was found: pictures cannot be read on this computer.");
                return;
            }
            foreach (CompanySourcePage page in pages)
            {
                cancel.ThrowIfCancellationRequested();
                int w, h;
                float dx, dy;
                try
                {
                    using (Image image = Image.FromFile(page.ImagePath))
                    {
                        w = image.Width; h = image.Height;
                        dx = image.HorizontalResolution > 1 ? image.HorizontalResolution : 96;
                        dy = image.VerticalResolution > 1 ? image.VerticalResolution : 96;
                    }
                }
                catch (Exception ex) when (ex is ArgumentException || ex is OutOfMemoryException || ex is System.Runtime.InteropServices.ExternalException)
                {
                    p.Warnings.Add("Page " + (page.Number + 1).ToString(CultureInfo.InvariantCulture) + ": the picture could not be opened.");
                    continue;
                }
                if (w > WindowsOcr.MaxImageDimension || h > WindowsOcr.MaxImageDimension)
                {
                    p.Warnings.Add("Image dimensions exceed Windows OCR limits (page " + (page.Number + 1).ToString(CultureInfo.InvariantCulture) + ": " + w + " x " + h + " pixels).");
                    continue;
                }
                // A picture page is as large as the picture; a PDF page keeps its own size and its
                // picture is laid over all of it.
                if (!pdf) { page.Width = w * 72.0 / dx; page.Height = h * 72.0 / dy; }
                double sx = page.Width / w, sy = page.Height / h;
                List<WindowsOcr.Line> lines;
                try { lines = WindowsOcr.Recognize(page.ImagePath, languages, cancel); }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) when (!(ex is OutOfMemoryException))
                {
                    p.Warnings.Add("Local OCR unavailable: page " + (page.Number + 1).ToString(CultureInfo.InvariantCulture) + " could not be read (" + ex.Message + ").");
                    continue;
                }
                foreach (WindowsOcr.Line line in lines)
                {
                    if (line.Words.Count == 0) continue;
                    double height = line.Words.Max(x => x.Height);
                    List<WindowsOcr.Word> run = new List<WindowsOcr.Word>();
                    Action flush = () =>
                    {
                        if (run.Count == 0) return;
                        double left = run.Min(x => x.X), top = run.Min(x => x.Y), right = run.Max(x => x.X + x.Width), bottom = run.Max(x => x.Y + x.Height);
                        page.Text.Add(new CompanySourceText
                        {
                            Page = page.Number, X = left * sx, Y = top * sy, Width = (right - left) * sx, Height = (bottom - top) * sy,
                            Size = Math.Max(1, (bottom - top) * sy / 1.35), Text = string.Join(" ", run.Select(x => x.Text).ToArray())
                        });
                        run.Clear();
                    };
                    // A gap wider than the line is high parts two cells.
                    foreach (WindowsOcr.Word word in line.Words.OrderBy(x => x.X))
                    {
                        if (run.Count > 0 && word.X - run.Max(x => x.X + x.Width) > 1.2 * height) flush();
                        run.Add(word);
                    }
                    flush();
                }
            }
        }
    }
}
