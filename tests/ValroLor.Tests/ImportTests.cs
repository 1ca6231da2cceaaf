/*
 * Runs the program's import paths end to end on input files built inside each test: workbooks,
 * Word documents, CSV and plain text, generated PDFs, and bitmaps saved as pictures or wrapped in
 * a hand-built scanned PDF. Book, Docx, Picture and ScanPdf build the inputs. Open sends a file
 * down the same route the review window uses. Show and Dump flatten a result into one string, so a
 * failing assertion prints what was actually read. Each test makes its own folder with
 * Lease.TempDir and deletes it in finally, and a test that calls Lease.Grant also calls
 * PlanAccess.Revoke there.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using ValroLor;
using Xunit;

namespace ValroLor.Tests
{
    // Document import, spreadsheets, PDF and OCR: every input file is made here, in a temp folder.
    public class ImportTests
    {
        /// <summary>
        /// Generated numbers always use '.' as the decimal mark and no group separators, whatever
        /// culture the machine runs under, so PDF operators and cell text come out the same on
        /// every machine.
        /// </summary>
        static readonly CultureInfo IC = CultureInfo.InvariantCulture;

        /// <summary>
        /// Wraps the rows in a one-sheet workbook description: a list of sheet name and row list
        /// pairs, in the shape InvoiceImport.WriteXlsx takes.
        /// </summary>
        static List<KeyValuePair<string, List<string[]>>> Book(string sheet, params string[][] rows)
        {
            return new List<KeyValuePair<string, List<string[]>>> { new KeyValuePair<string, List<string[]>>(sheet, rows.ToList()) };
        }

        // A Word document: paragraphs, then one table.
        static string Docx(string path, string[] paragraphs, string[][] table)
        {
            // Escape turns XML special characters such as & and < into entities, and
            // xml:space="preserve" keeps leading and trailing spaces in a run.
            Func<string, string> p = t => "<w:p><w:r><w:t xml:space=\"preserve\">" + System.Security.SecurityElement.Escape(t) + "</w:t></w:r></w:p>";
            var body = new StringBuilder();
            foreach (string t in paragraphs) body.Append(p(t));
            // A null table gives a body of paragraphs only; each table cell holds one paragraph
            // built by p.
            if (table != null)
            {
                body.Append("<w:tbl>");
                foreach (string[] row in table) body.Append("<w:tr>" + string.Concat(row.Select(c => "<w:tc>" + p(c) + "</w:tc>")) + "</w:tr>");
                body.Append("</w:tbl>");
            }
            // The section properties give an A4 page in twentieths of a point (11906 by 16838).
            string xml = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body>"
                + body + "<w:sectPr><w:pgSz w:w=\"11906\" w:h=\"16838\"/></w:sectPr></w:body></w:document>";
            // The archive holds a single entry, word/document.xml, written through the program's
            // own Zip writer.
            using (var f = File.Create(path))
                Zip.Write(f, new List<KeyValuePair<string, byte[]>> { new KeyValuePair<string, byte[]>("word/document.xml", Encoding.UTF8.GetBytes(xml)) });
            return path;
        }

        // Black text on white, as a phone photo of a printed list would be once straightened.
        static Bitmap Picture(params string[] lines)
        {
            // The height leaves 90 pixels of margin plus 70 per line: three lines give 90 + 210 =
            // 300 pixels.
            var bmp = new Bitmap(1200, 90 + 70 * lines.Length);
            // At 200 dpi, ScanPdf turns pixels into PDF points with the same 200, so the page
            // keeps the bitmap's physical size.
            bmp.SetResolution(200, 200);
            using (Graphics g = Graphics.FromImage(bmp))
            using (var font = new Font(FontFamily.GenericSansSerif, 32, GraphicsUnit.Pixel))
            {
                g.Clear(Color.White);
                // Each line is drawn at x = 40 and y = 40 + 70·i, so at a 32-pixel font there is a
                // clear gap between lines.
                for (int i = 0; i < lines.Length; i++) g.DrawString(lines[i], font, Brushes.Black, 40, 40 + 70 * i);
            }
            return bmp;
        }

        // A scanned PDF: one page that is a JPEG picture and holds no text.
        static string ScanPdf(string path, Bitmap page)
        {
            byte[] jpeg;
            // The page is stored as a JPEG, which the PDF embeds as-is under the DCTDecode filter.
            using (var ms = new MemoryStream()) { page.Save(ms, ImageFormat.Jpeg); jpeg = ms.ToArray(); }
            // Pixels become points at 72/200: a 1200 by 300 pixel picture gives a 432 by 108 point
            // page.
            double w = page.Width * 72.0 / 200, h = page.Height * 72.0 / 200;
            // The content stream scales the unit image square to the page size and paints the Im0
            // image, with the graphics state saved by q and restored by Q.
            string draw = "q " + w.ToString("0.##", IC) + " 0 0 " + h.ToString("0.##", IC) + " 0 0 cm /Im0 Do Q";
            // Code page 28591 is ISO-8859-1, one byte per character, so stream positions are true
            // byte offsets and draw.Length equals the stream's byte length.
            var latin = Encoding.GetEncoding(28591);
            var pdf = new MemoryStream();
            var offsets = new List<long>();
            Action<string> put = s => { byte[] b = latin.GetBytes(s); pdf.Write(b, 0, b.Length); };
            put("%PDF-1.4\n");
            // Objects 1 to 4 are catalog, page tree, page and content stream; the image is object
            // 5, written apart because its body is binary.
            string[] objects = {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 " + w.ToString("0.##", IC) + " " + h.ToString("0.##", IC) + "] /Resources << /XObject << /Im0 5 0 R >> >> /Contents 4 0 R >>",
                "<< /Length " + draw.Length + " >>\nstream\n" + draw + "\nendstream" };
            // Each offset is recorded before its "n 0 obj" header, which is the position the
            // cross-reference table has to point at.
            for (int i = 0; i < objects.Length; i++) { offsets.Add(pdf.Position); put((i + 1) + " 0 obj\n" + objects[i] + "\nendobj\n"); }
            // The image object's offset is added separately, giving five offsets for objects 1 to
            // 5.
            offsets.Add(pdf.Position);
            put("5 0 obj\n<< /Type /XObject /Subtype /Image /Width " + page.Width + " /Height " + page.Height
                + " /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /DCTDecode /Length " + jpeg.Length + " >>\nstream\n");
            pdf.Write(jpeg, 0, jpeg.Length);
            put("\nendstream\nendobj\n");
            // startxref has to give the byte position of the xref keyword, so it is taken just
            // before the table is written.
            long xref = pdf.Position;
            // "0 6" covers the free entry 0 plus five objects; each entry is ten digits, space,
            // five-digit generation, space, flag, space and newline, which is the 20 bytes per
            // entry the PDF format requires.
            put("xref\n0 6\n0000000000 65535 f \n" + string.Concat(offsets.Select(o => o.ToString("0000000000", IC) + " 00000 n \n")));
            put("trailer\n<< /Size 6 /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
            File.WriteAllBytes(path, pdf.ToArray());
            return path;
        }

        /// <summary>
        /// Used as an assertion message, so a failure shows the error and both the line and cell
        /// readings of the file.
        /// </summary>
        static string Dump(ImportResult r)
        {
            return "error '" + r.Error + "', lines [" + string.Join(" | ", r.Lines) + "], cells [" + string.Join(" | ", r.CellLines) + "]";
        }

        static string Show(ImportedPartDocument d)
        {
            // A line excluded from the document is shown with a leading '-'. An empty quantity
            // prints as a bare " x", which is what the free-text case expects.
            return string.Join(" | ", d.Lines.Select(l => (l.Included ? "" : "-") + l.Reference + " x" + l.RequestedQuantity));
        }

        // What ReadReviewedImportedDocument hands to the review window: a PDF or a picture through the
        // OCR reader, any other file through InvoiceImport.Read.
        static ImportedPartDocument Open(string path)
        {
            // A PDF or a supported picture goes through OCR; any other file goes through the
            // native reader. A nonempty Original.Error becomes an InvalidDataException carrying
            // that message, which FilesThatCannotBeReadSayWhy compares with the expected text.
            if (PartOcrImport.IsPdf(path) || PartListImageInput.IsSupportedFile(path))
                using (PartOcrDocument ocr = PartOcrImport.Read(path, CancellationToken.None))
                {
                    if (ocr.Original.Error != "") throw new InvalidDataException(ocr.Original.Error);
                    return ImportedPartAdapter.FromOcr(ocr, path);
                }
            return ImportedPartAdapter.FromImportResult(InvoiceImport.Read(path), path);
        }

        /// <summary>
        /// One title row and two item rows. One description has a comma and the other a semicolon,
        /// so the CSV quoting in the first test is exercised.
        /// </summary>
        static readonly string[][] Parts = {
            new[] { "Item", "Part No.", "Description", "Qty" },
            new[] { "1", "3978818", "Gasket, head", "2" },
            new[] { "2", "C3803000", "Oil seal; rear", "5" } };

        /// <summary>
        /// Feeds the same parts list through four formats and checks that each gives the two
        /// references with their quantities and the seller line.
        /// </summary>
        [Fact]
        public void PartsListsFromWorkbookWordTextAndPdfGiveTheirReferences()
        {
            // Lease.Grant below is undone by PlanAccess.Revoke in finally, whether the test passes
            // or fails.
            string dir = Lease.TempDir("import-list");
            Lease.Grant();
            try
            {
                string seller = "SHIYAN TEST AUTO PARTS CO., LTD";
                string xlsx = Path.Combine(dir, "PI 2026-018.xlsx");
                // The sheet holds the seller, a blank row, the titles on the third row, the items
                // and a TOTAL row. In the export test, the value 2 for a sheet comes out as a
                // freeze at ySplit 3 and a filter starting at A3, which matches titles on the
                // third row here.
                InvoiceImport.WriteXlsx(xlsx, Book("PI", new[] { new[] { seller }, new string[0] }.Concat(Parts)
                    .Concat(new[] { new[] { "TOTAL", "", "", "7" } }).ToArray()), new[] { 2 });
                // The Word document carries the seller as a paragraph above the parts table.
                string docx = Docx(Path.Combine(dir, "order.docx"), new[] { seller }, Parts);
                string csv = Path.Combine(dir, "order.csv");
                // Only a cell containing ';' is quoted, because ';' is the separator; "Gasket,
                // head" stays bare. UTF8Encoding(true) writes a byte order mark at the start of
                // the file.
                File.WriteAllText(csv, seller + "\r\n" + string.Join("\r\n", Parts.Select(r => string.Join(";", r.Select(c => c.Contains(";") ? "\"" + c + "\"" : c)))) + "\r\n", new UTF8Encoding(true));
                string pdf = Path.Combine(dir, "PI 2026-018.pdf");
                // The column widths are relative weights, with the description five times as wide
                // as the item number.
                PdfTable.Write(pdf, new[] { seller }, Parts[0], new[] { 1f, 3f, 5f, 1f },
                    Parts.Skip(1).Select(r => new PdfTableRow { Cells = r }).ToList(), "");
                foreach (string file in new[] { xlsx, docx, csv, pdf })
                {
                    // StartsWith leaves room for further lines after the two items, as long as
                    // none is an included TOTAL.
                    ImportedPartDocument d = Open(file);
                    Assert.True(Show(d).StartsWith("3978818 x2 | C3803000 x5"), Path.GetFileName(file) + ": " + Show(d));
                    // The TOTAL row may appear in the document, but only as an excluded line.
                    Assert.DoesNotContain(d.Lines, l => l.Included && l.Reference == "TOTAL");
                    Assert.True(d.ExtractedSellerText.StartsWith(seller), Path.GetFileName(file) + ": seller '" + d.ExtractedSellerText + "'");
                }
                // A list without column titles: the references are picked out of the text, dates and
                // amounts are not.
                string mail = Path.Combine(dir, "mail.txt");
                // Free text with no column titles. The date and the amount on the last line give
                // no line, and no quantity is taken, so each reference shows a bare " x".
                File.WriteAllText(mail, "Dear Sir,\r\nPlease quote 3978818 x 2 pcs\r\nand C3803000 - 5 pcs, ordered 12/03/2026 for 1,250.00\r\n");
                Assert.Equal("3978818 x | C3803000 x", Show(Open(mail)));
            }
            finally { PlanAccess.Revoke(); Directory.Delete(dir, true); }
        }

        /// <summary>
        /// Checks what the save paths write: workbook sheets, frozen titles and filter, a
        /// multi-page PDF table, and the message given when a save fails.
        /// </summary>
        [Fact]
        public void ListExportsKeepTheirSheetsTitlesAndEveryRow()
        {
            string dir = Lease.TempDir("import-export");
            try
            {
                // SaveListXlsx: a result sheet with an introduction above its titles, and a second sheet.
                string xlsx = Path.Combine(dir, "xrefs.xlsx");
                // Both sheets are named "Result", so the reader has to tell them apart. The
                // multi-line cell uses "\r\n", which comes back as "\n".
                InvoiceImport.WriteXlsx(xlsx, new List<KeyValuePair<string, List<string[]>>> {
                    new KeyValuePair<string, List<string[]>>("Result", new List<string[]> { new[] { "From: Parts desk" }, new string[0], Parts[0], Parts[1], new[] { "2", "C3803000", "Oil seal\r\nrear", "5" } }),
                    new KeyValuePair<string, List<string[]>>("Result", new List<string[]> { new[] { "Number", "Cross reference" }, new[] { "3978818", "4089650" } }) }, new[] { 2, 0 });
                bool cut;
                // The cut flag is not checked here.
                List<Xlsx.Sheet> sheets = Xlsx.Sheets(xlsx, 100, 20, out cut);
                // The second sheet with the same name comes back as "Result (2)".
                Assert.Equal(new[] { "Result", "Result (2)" }, sheets.Select(x => x.Name).ToArray());
                Assert.Equal("Oil seal\nrear", sheets[0].Rows.Last()[2]);
                Assert.Equal("4089650", sheets[1].Rows[1][1]);
                string sheet1 = Encoding.UTF8.GetString(Zip.Read(File.ReadAllBytes(xlsx))["xl/worksheets/sheet1.xml"]);
                // The titles are on row 3, so panes freeze below that row and the filter runs
                // A3:D5: titles plus the two data rows, across four columns.
                Assert.Contains("ySplit=\"3\"", sheet1);
                Assert.Contains("<autoFilter ref=\"A3:D5\"", sheet1);

                // SavePriceRequest as PDF: the column titles again on every page, every row kept.
                string pdf = Path.Combine(dir, "price request.pdf");
                // Ninety rows force a page break. The accented description checks that non-ASCII
                // text survives the PDF round trip.
                var rows = Enumerable.Range(1, 90).Select(i => new PdfTableRow { Cells = new[] { i.ToString(IC), "REF-" + (100000 + i), "Désignation " + i, "1" } }).ToList();
                PdfTable.Write(pdf, new[] { "REQUEST FOR QUOTATION", "To: Supplier" }, Parts[0], new[] { 1f, 3f, 5f, 1f }, rows, "Parts desk");
                bool scanned, locked, partial;
                List<PdfRow> read = PdfText.Rows(pdf, out scanned, out locked, out partial);
                // Page numbers are zero-based, so the highest one plus one gives the page count.
                int pages = read.Max(r => r.Page) + 1;
                Assert.True(pages > 1, "pages " + pages);
                // The title row is read back as tab-joined text and has to appear exactly once on
                // each page.
                Assert.Equal(pages, read.Count(r => r.Text.StartsWith("Item\tPart No.")));
                // Cells[1] is the Part No. column, so every one of the 90 references has to come
                // back as its own cell.
                Assert.Equal(90, read.Count(r => r.Cells.Count >= 2 && r.Cells[1].Text.StartsWith("REF-")));
                Assert.Contains(read, r => r.Text.Contains("Désignation 90"));

                // A save that cannot be written says why.
                Exception denied = Record.Exception(() => InvoiceImport.WriteXlsx(dir, Book("Result", Parts)));
                Assert.Equal(L.T("invDenied"), InvoiceImport.Reason(denied));
            }
            finally { Directory.Delete(dir, true); }
        }

        /// <summary>
        /// A picture of a parts list, saved as PNG and as a single-image PDF, has to be flagged by
        /// the native reader and then read by OCR.
        /// </summary>
        [Fact]
        public void PhotosAndScannedPdfsAreReadByOcr()
        {
            string dir = Lease.TempDir("import-ocr");
            Lease.Grant();
            try
            {
                string png = Path.Combine(dir, "photo.png"), scan = Path.Combine(dir, "scan.pdf");
                // The bitmap is disposed after both files are written from it.
                using (Bitmap page = Picture("Part No.        Qty", "3978818          2", "3803000          5"))
                {
                    page.Save(png, ImageFormat.Png);
                    ScanPdf(scan, page);
                }
                foreach (string file in new[] { png, scan })
                {
                    // The native reader leaves the text to OCR: no error, but marked scanned.
                    ImportResult native = InvoiceImport.Read(file);
                    // The native reader reports no error but marks the file as scanned and needing
                    // OCR review.
                    Assert.True(native.Error == "" && native.Scanned && native.OcrReviewNeeded, Dump(native));
                    using (PartOcrDocument ocr = PartOcrImport.Read(file, CancellationToken.None))
                    {
                        Assert.True(ocr.NeedsReview);
                        // Lines with an empty reference, such as the title line, are filtered out;
                        // the two parts have to come back with their quantities.
                        Assert.Equal("3978818 x2 | 3803000 x5", string.Join(" | ", ocr.Lines.Where(l => l.Reference != "").Select(l => l.Reference + " x" + l.Quantity)));
                        // The adapter has to carry the same references and quantities into the
                        // review document as RequestedQuantity.
                        Assert.Equal("3978818 x2 | 3803000 x5", string.Join(" | ", ImportedPartAdapter.FromOcr(ocr, file).Lines
                            .Where(l => l.Reference != "").Select(l => l.Reference + " x" + l.RequestedQuantity)));
                    }
                }
            }
            finally { PlanAccess.Revoke(); Directory.Delete(dir, true); }
        }

        /// <summary>
        /// Each unreadable kind of file has to give its own localized message through Open, and the
        /// list, stock and opening-balance readers have to refuse non-lists.
        /// </summary>
        [Fact]
        public void FilesThatCannotBeReadSayWhy()
        {
            string dir = Lease.TempDir("import-bad");
            Lease.Grant();
            // Writes the bytes under the given name in the test folder and returns the full path.
            Func<string, byte[], string> save = (n, b) => { string path = Path.Combine(dir, n); File.WriteAllBytes(path, b); return path; };
            try
            {
                // What the open-invoice path (through the OCR reader for a PDF or a picture) says.
                Func<string, string> said = path => { try { Open(path); return "(no error)"; } catch (InvalidDataException ex) { return ex.Message; } };
                // A minimal PDF with one page, no resources and an empty content stream, so it
                // holds neither text nor an image. Each case adds its own trailer.
                string body = "%PDF-1.4\n1 0 obj\n<< /Type /Catalog /Pages 2 0 R >>\nendobj\n2 0 obj\n<< /Type /Pages /Kids [3 0 R] /Count 1 >>\nendobj\n3 0 obj\n<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Contents 4 0 R >>\nendobj\n4 0 obj\n<< /Length 0 >>\nstream\n\nendstream\nendobj\n";
                string xlsx = Path.Combine(dir, "full.xlsx");
                // A complete workbook, half of which becomes the damaged case.
                InvoiceImport.WriteXlsx(xlsx, Book("PI", Parts));
                byte[] whole = File.ReadAllBytes(xlsx);
                // Each pair holds a file path and the message Open is expected to give for it.
                var cases = new[] {
                    // a photo that does not open as a picture, and a PDF with neither text nor a scan
                    new[] { save("photo.jpg", new byte[] { 0xFF, 0xD8, 0xFF, 0xE0, 0, 0x10, 0x4A, 0x46, 0x49, 0x46, 0, 1, 1, 0, 0, 1, 0, 1, 0, 0, 65, 66 }), L.T("invPicture") },
                    new[] { save("blank.pdf", Encoding.ASCII.GetBytes(body + "trailer\n<< /Root 1 0 R >>\n%%EOF\n")), L.T("invScanned") },
                    new[] { save("locked.pdf", Encoding.ASCII.GetBytes(body + "5 0 obj\n<< /Filter /Standard /V 1 /R 2 /O <00> /U <00> /P -4 >>\nendobj\ntrailer\n<< /Root 1 0 R /Encrypt 5 0 R >>\n%%EOF\n")), L.T("invProtected") },
                    new[] { save("cut.xlsx", whole.Take(whole.Length / 2).ToArray()), L.T("invDamaged") },
                    new[] { save("export.csv", Enumerable.Range(0, 4000).Select(i => (byte)(i % 7 == 0 ? 0 : 65 + i % 26)).ToArray()), L.T("invNotTable") },
                    new[] { save("page.xls", Encoding.ASCII.GetBytes("<html><body><table><tr><td>3978818</td></tr></table></body></html>")), L.T("invWebPage") },
                    new[] { save("note.rtf", Encoding.ASCII.GetBytes("{\\rtf1\\ansi 3978818}")), L.T("invRtf") },
                    new[] { save("empty.csv", Encoding.ASCII.GetBytes("\r\n\r\n")), L.T("invNothing") } };
                // A real picture under a text file's name is left to the picture reader.
                string renamed = Path.Combine(dir, "list.txt");
                // PNG bytes under a .txt name. The expected message comes from the picture
                // reader's "img.choose" key, so the content, not the extension, decides the route.
                using (Bitmap page = Picture("3978818")) page.Save(renamed, ImageFormat.Png);
                cases = cases.Concat(new[] { new[] { renamed, ImportedPartText.K("img.choose") } }).ToArray();
                // Every mismatch is collected before asserting, so one run reports all the cases
                // that failed.
                var wrong = cases.Select(c => new { File = Path.GetFileName(c[0]), Want = c[1], Got = said(c[0]) }).Where(x => x.Got != x.Want).Select(x => x.File + ": " + x.Got).ToList();
                Assert.True(wrong.Count == 0, string.Join(" | ", wrong));

                // The stock, customer and opening-balance imports refuse what is no list.
                string pdf = save("list.pdf", File.ReadAllBytes(cases[1][0]));
                var e = Assert.Throws<InvoiceImport.ReadProblem>(() => InvoiceImport.ListRows(pdf, 100));
                Assert.Equal("invListNotText", e.Key);
                string error;
                // The opening-balance reader gives no lines for the broken photo and sets the same
                // "invPicture" message that Open gives.
                Assert.Empty(Reprise.FileLines(cases[0][0], out error));
                Assert.Equal(L.T("invPicture"), error);

                // Text in UTF-16 (as some programs export it) reads as text.
                string utf16 = Path.Combine(dir, "unicode.txt");
                // Encoding.Unicode writes UTF-16 with a byte order mark; the tab-separated cells
                // have to come back as the same two lines.
                File.WriteAllText(utf16, "Part No.\tQty\r\n3978818\t2\r\n", Encoding.Unicode);
                Assert.Equal(new[] { "Part No.\tQty", "3978818\t2" }, InvoiceImport.Read(utf16).CellLines);
            }
            finally { PlanAccess.Revoke(); Directory.Delete(dir, true); }
        }

        /// <summary>
        /// The planned status of each row, in file order, joined by commas.
        /// </summary>
        static string Statuses(SpreadsheetPlan plan) { return string.Join(",", plan.Rows.Select(r => r.Status)); }

        /// <summary>
        /// Runs the spreadsheet planner in stock, price and customer modes against a store in the
        /// test folder, then reloads the store to check that Apply saved the results.
        /// </summary>
        [Fact]
        public void StockPricesAndCustomersImportFromSpreadsheets()
        {
            string ws = Lease.TempDir("import-ims");
            Lease.Grant();
            try
            {
                var ims = new ImsStore(ws);
                ims.Load();
                // Stock from a workbook whose figures are numbers, shown rounded.
                string stock = Path.Combine(ws, "stock.xlsx");
                var book = new XlsxBook();
                XSheet sheet = book.Add("Stock");
                string[] head = { "Reference", "Qty", "Cost", "Price", "Location", "Name" };
                for (int c = 0; c < head.Length; c++) sheet.Text(1, c + 1, head[c], XStyle.Head);
                // The third row has no cost. The last two repeat the same reference, so both are
                // marked as duplicates, not only the second.
                object[][] rows = {
                    new object[] { "3978818", 4, 12.345, 20, "A1", "Gasket" },
                    new object[] { "C3803000", 10, 1.5, 3, "B2", "Oil seal" },
                    new object[] { "3803000", 2, null, 9, "", "" },
                    new object[] { "4089650", 1, 1, 1, "", "" },
                    new object[] { "4089650", 1, 1, 1, "", "" } };
                for (int r = 0; r < rows.Length; r++)
                    for (int c = 0; c < head.Length; c++)
                        if (rows[r][c] is string) sheet.Text(r + 2, c + 1, (string)rows[r][c], XStyle.Boxed);
                        else if (rows[r][c] != null) sheet.Num(r + 2, c + 1, Convert.ToDouble(rows[r][c], IC), XStyle.Num2);
                File.WriteAllBytes(stock, book.Save());
                var source = new SpreadsheetSource(stock);
                Assert.True(source.SeemsHeader(SpreadsheetMode.Stock));
                int[] map = source.Defaults(SpreadsheetMode.Stock, true);
                var plan = new SpreadsheetPlan(source, ims, SpreadsheetMode.Stock, true, map, false, "main");
                // Only the two "addstock" rows are applied, so Apply returns 2; the row missing a
                // cost and the duplicates are left out.
                Assert.Equal("addstock,addstock,needcost,duplicate,duplicate", Statuses(plan));
                Assert.Equal(2, plan.Apply(ims, null, "stock.xlsx"));
                ImsItem gasket = ims.Items.Values.Single(i => i.Number == "3978818");
                // AvgCost has to be the stored 12.345, not the displayed 12.35.
                Assert.True(gasket.Qty == 4 && gasket.AvgCost == 12.345m && gasket.SalePrice == 20 && gasket.Location == "A1" && gasket.Name == "Gasket",
                    gasket.Qty + " " + gasket.AvgCost + " " + gasket.SalePrice + " " + gasket.Location + " " + gasket.Name);
                // The same file again imports nothing twice.
                Assert.Equal("done,done,needcost,duplicate,duplicate", Statuses(new SpreadsheetPlan(new SpreadsheetSource(stock), ims, SpreadsheetMode.Stock, true, map, false, "main")));

                // Selling prices from a semicolon CSV with decimal commas.
                string prices = Path.Combine(ws, "prices.csv");
                // Semicolon-separated with a decimal comma: "25,50" has to read as 25.5.
                File.WriteAllText(prices, "Reference;Price\r\n3978818;25,50\r\nC3803000;3\r\n9999999;1\r\n", Encoding.UTF8);
                source = new SpreadsheetSource(prices);
                plan = new SpreadsheetPlan(source, ims, SpreadsheetMode.Prices, true, source.Defaults(SpreadsheetMode.Prices, true), false, "main");
                // The first price differs from the stored 20, so it is an update; 3 equals the
                // stored price and is "same"; 9999999 is not in the store and is "unknown".
                Assert.Equal("update,same,unknown", Statuses(plan));
                Assert.Equal(1, plan.Apply(ims, null, "prices.csv"));
                Assert.Equal(25.5m, ims.Items.Values.Single(i => i.Number == "3978818").SalePrice);

                // Customers from a Word table.
                string customers = Docx(Path.Combine(ws, "clients.docx"), new[] { "Our customers" }, new[] {
                    new[] { "Customer", "Email", "Phone", "Address", "NIF" },
                    new[] { "SARL Atlas Pièces", "atlas@example.com", "021 00 00 01", "Alger", "000016001234567" },
                    new[] { "EURL Sahara Moteurs", "", "", "Oran", "" } });
                source = new SpreadsheetSource(customers);
                Assert.True(source.SeemsHeader(SpreadsheetMode.Customers));
                plan = new SpreadsheetPlan(source, ims, SpreadsheetMode.Customers, true, source.Defaults(SpreadsheetMode.Customers, true), false, "main");
                Assert.Equal("addcust,addcust", Statuses(plan));
                Assert.Equal(2, plan.Apply(ims, null, "clients.docx"));
                ImsCustomer atlas = ims.Customers.Values.Single(c => c.Name == "SARL Atlas Pièces");
                Assert.True(atlas.Email == "atlas@example.com" && atlas.Nif == "000016001234567" && atlas.Address == "Alger", atlas.Email + " " + atlas.Nif + " " + atlas.Address);
                var reloaded = new ImsStore(ws);
                reloaded.Load();
                // A fresh store loaded from the same folder sees both items and both customers, so
                // Apply wrote them to disk. The price import changed an item but added none.
                Assert.True(reloaded.Items.Count == 2 && reloaded.Customers.Count == 2, reloaded.Items.Count + " items, " + reloaded.Customers.Count + " customers");
            }
            finally { PlanAccess.Revoke(); Directory.Delete(ws, true); }
        }

        /// <summary>
        /// Reads opening balances from a workbook whose first date and amount are numeric cells,
        /// and checks that a day that cannot exist is flagged.
        /// </summary>
        [Fact]
        public void OpeningBalancesReadFromAWorkbook()
        {
            string ws = Lease.TempDir("import-reprise");
            try
            {
                // Dates and amounts as Excel keeps them: numbers (a date is its serial).
                string file = Path.Combine(ws, "soldes.xlsx");
                var book = new XlsxBook();
                XSheet sheet = book.Add("Soldes");
                string[] head = { "Client", "Ref", "Date", "Due", "Amount" };
                for (int c = 0; c < head.Length; c++) sheet.Text(1, c + 1, head[c], XStyle.Head);
                sheet.Text(2, 1, "SARL Atlas Pièces", XStyle.Plain); sheet.Text(2, 2, "FAC-2019-0001", XStyle.Plain);
                // ToOADate stores the date as its Excel serial number. The Due cell is left empty
                // for this row.
                sheet.Num(2, 3, new DateTime(2020, 1, 15).ToOADate(), XStyle.Plain); sheet.Num(2, 5, 150000.5, XStyle.Plain);
                // The second row has the thirty-first day of February, a date that does not exist,
                // and an amount written as text with a space separator, a decimal comma and a
                // currency suffix.
                sheet.Text(3, 1, "EURL Sahara Moteurs", XStyle.Plain); sheet.Text(3, 3, "31/02/2020", XStyle.Plain); sheet.Text(3, 5, "1 200,00 DA", XStyle.Plain);
                File.WriteAllBytes(file, book.Save());
                string error;
                List<string> lines = Reprise.FileLines(file, out error);
                Assert.Equal("", error);
                // DateTime.Today is passed as the reference date for parsing.
                List<RepriseRow> rows = Reprise.Parse(lines, DateTime.Today);
                var ims = new ImsStore(ws);
                ims.Load();
                Reprise.Match(ims, null, rows);
                Assert.Equal(2, rows.Count);
                // The serial has to turn back into the same day in year-month-day form. With no
                // Due cell, Due equals Date.
                Assert.True(rows[0].State == "new" && rows[0].Date == "2020-01-15" && rows[0].Due == "2020-01-15" && rows[0].Amount == 150000.5m && rows[0].Ref == "FAC-2019-0001",
                    string.Join(" | ", lines) + " -> " + rows[0].State + " " + rows[0].Date + " " + rows[0].Amount);
                // The impossible day gives the "errdate" state.
                Assert.Equal("errdate", rows[1].State);
            }
            finally { Directory.Delete(ws, true); }
        }

        /// <summary>
        /// The same company block as PDF, Word, text and picture has to give the same supplier
        /// fields.
        /// </summary>
        [Fact]
        public void InvoiceSamplesGiveTheCompanyFields()
        {
            string dir = Lease.TempDir("import-sample");
            try
            {
                string[] block = { "Supplier: ACME PARTS SARL", "NIF: 000016001234567", "Phone: 021 00 00 00" };
                string pdf = Path.Combine(dir, "sample.pdf");
                // The invoice title line comes before the block in the PDF only; the null widths
                // are left to PdfTable.Write.
                PdfTable.Write(pdf, new[] { "INVOICE FAC-2026-0001" }.Concat(block).ToArray(), Parts[0], null, Parts.Skip(1).Select(r => new PdfTableRow { Cells = r }).ToList(), "");
                string docx = Docx(Path.Combine(dir, "sample.docx"), block, Parts);
                string txt = Path.Combine(dir, "sample.txt");
                File.WriteAllLines(txt, block);
                string png = Path.Combine(dir, "sample.png");
                using (Bitmap page = Picture(block)) page.Save(png, ImageFormat.Png);
                foreach (string file in new[] { pdf, docx, txt, png })
                    using (CompanyInvoiceProposal p = CompanyInvoiceImport.Read(file))
                    {
                        string got = string.Join(" // ", p.Parties.Select(x => x.Label + ": " + string.Join(", ", x.Fields.Select(f => f.Key + "=" + f.Value))));
                        // The first party's label, name, tax number and phone have to come first.
                        // Warnings go into the failure message.
                        Assert.True(got.StartsWith("Supplier: ACME PARTS SARL: company=ACME PARTS SARL, nif=000016001234567, phone=021 00 00 00"), Path.GetFileName(file) + ": " + got + " / " + string.Join(" / ", p.Warnings));
                    }
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void InvoiceSampleVatNumberKeepsOnlyTheNumber()
        {
            string dir = Lease.TempDir("import-vat");
            try
            {
                string txt = Path.Combine(dir, "sample.txt");
                // The field keeps just the number, without the "VAT number:" label.
                File.WriteAllLines(txt, new[] { "Supplier: ACME PARTS SARL", "VAT number: FR12345678901" });
                using (CompanyInvoiceProposal p = CompanyInvoiceImport.Read(txt))
                    Assert.Contains(p.Parties[0].Fields, f => f.Key == "vat" && f.Value == "FR12345678901");
            }
            finally { Directory.Delete(dir, true); }
        }

        /// <summary>
        /// A packing list as CSV and as PDF has to give the same lines, packages and invoice
        /// number.
        /// </summary>
        [Fact]
        public void PackingListsFromTextAndPdf()
        {
            string dir = Lease.TempDir("import-pal");
            try
            {
                string[] intro = { "PACKING LIST", "Invoice No.: DEMO-INV-2026-001" };
                string[] head = { "Item", "Part No.", "Description", "Qty", "N.W. (KG)", "G.W. (KG)", "Case No.", "Size (CM)" };
                string[][] rows = {
                    new[] { "1", "3978818", "Gasket", "20", "45", "70", "1", "120x80x100" },
                    new[] { "2", "C3803000", "Oil seal", "40", "80", "105", "2", "110x70x90" },
                    new[] { "3", "4089650", "Pump", "3", "30", "55", "3", "60x50x40" } };
                // The TOTAL row adds up the columns above it (20 + 40 + 3 = 63 and 70 + 105 + 55 =
                // 230) and must not appear among the lines.
                string[] total = { "TOTAL", "", "", "63", "155", "230", "3 PACKAGES", "" };
                string csv = Path.Combine(dir, "PL_DEMO.csv");
                // The CSV holds the two intro lines, a blank line, then the titles, items and
                // total, each joined with ';'.
                File.WriteAllLines(csv, intro.Concat(new[] { "" }).Concat(new[] { head }.Concat(rows).Concat(new[] { total }).Select(r => string.Join(";", r))));
                string pdf = Path.Combine(dir, "PL_DEMO.pdf");
                PdfTable.Write(pdf, intro, head, null, rows.Concat(new[] { total }).Select(r => new PdfTableRow { Cells = r }).ToList(), "");
                foreach (string file in new[] { csv, pdf })
                {
                    PalList list = PalImport.Read(file);
                    string name = Path.GetFileName(file);
                    // The failure message lists the problem text and every check's code and level.
                    Assert.True(list.Problem == "" && !list.Blocked && list.InvoiceNo == "DEMO-INV-2026-001", name + ": '" + list.Problem + "' " + string.Join(",", list.Checks.Select(c => c.Code + c.Level)));
                    // Each line carries the part, its quantity and its case number.
                    Assert.Equal("3978818 x20 in 1 | C3803000 x40 in 2 | 4089650 x3 in 3", string.Join(" | ", list.Lines.Select(l => l.Part + " x" + l.Qty + " in " + l.CaseText)));
                    // Sizes in millimetres.
                    Assert.Equal("1: 70 kg 1200x800x1000 | 2: 105 kg 1100x700x900 | 3: 55 kg 600x500x400",
                        string.Join(" | ", list.Packages.Select(x => x.No + ": " + x.Kg.ToString(IC) + " kg " + x.L + "x" + x.W + "x" + x.H)));
                }
            }
            finally { Directory.Delete(dir, true); }
        }
    }
}
