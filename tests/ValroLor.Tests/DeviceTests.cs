/*
 * Drives the program's forms as a user would and checks what reaches a device: PDFs written by the
 * browser control, pages printed through the default printer, and the browser control's own
 * drawing. Each test builds a throwaway workspace (Ws), shows a form far off screen, presses its
 * buttons and pumps the message loop until a condition holds or a time bound runs out. It then
 * reads the result: page text through PdfPig, Code 128 values decoded from each label page's
 * image, or the control's pixels read by tesseract. Print accepts the modal print dialog from a
 * timer and waits for a new PDF that opens whole. Ws must be disposed so the quiet flag is
 * restored and its folder removed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using UglyToad.PdfPig;
using Xunit;

namespace ValroLor.Tests
{
    // Jobs that reach a device: the browser control (stubs/webview2: wkhtmltopdf makes its PDFs) and the printer (CUPS
    // with its PDF printer as the default, set up as the README says; cups-pdf writes each job into ~/PDF).
    public class DeviceTests
    {
        /// <summary>
        /// Folder where printed jobs appear; Print compares its PDFs against the set present before
        /// the job to pick out the new one.
        /// </summary>
        static readonly string Printed = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PDF");

        /// <summary>
        /// One workspace per test: a temporary folder holding an ImsStore with a synthetic company
        /// and a capital setting saved.
        /// </summary>
        sealed class Ws : IDisposable
        {
            internal readonly string Dir = Lease.TempDir("devices");
            internal readonly ImsStore Ims;
            /// <summary>
            /// Field initializers run before the constructor body, so this holds the flag's value
            /// from before the constructor forces it on, and Dispose puts that value back.
            /// </summary>
            readonly bool quiet = Quiet.Forced;

            internal Ws()
            {
                // Quiet is forced before the store is created and loaded, so everything the
                // workspace sets up runs with it on.
                Quiet.Forced = true;
                Lease.Grant();
                Ims = new ImsStore(Dir);
                Ims.Load();
                TestGuard.SyntheticCompany(Ims);
                Ims.Settings["capital"] = "100 000 DA";
                Ims.SaveSettings();
            }

            /// <summary>
            /// Every item gets the same brand, name, price and stock figures; only the number
            /// differs, which is what tells two items in one test apart.
            /// </summary>
            internal ImsItem Item(string number) { return Ims.AddItem("Cummins", number, "BEARING,MAIN", "A-12", 5200, 5, 20, 3000, "Supplier X", true, "main", ""); }

            internal ImsDoc Invoice(ImsItem item)
            {
                // One line of 2 at 5200 with 19% TVA; the document returned by Validate is the one
                // whose No the tests look for in the output.
                var d = new ImsDoc { Type = "FAC", Date = ImsStore.Today(), CustName = "Client Test", CustAddress = "Alger", TvaRate = 19, Payment = "VIREMENT" };
                d.Lines.Add(new ImsLine { ItemId = item.Id, Number = item.Number, Name = item.Name, Qty = 2, Price = 5200 });
                return Ims.Validate(d);
            }

            public void Dispose()
            {
                // Folder removal swallows I/O and access errors, so a file still held open does
                // not fail a test after its asserts have passed.
                PlanAccess.Revoke();
                Quiet.Forced = quiet;
                try { Directory.Delete(Dir, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }

        /// <summary>
        /// The form is shown at -4000,-4000 so it creates its handles and runs its events without
        /// appearing on screen, then gets a fixed 300 ms of message pumping.
        /// </summary>
        static T Shown<T>(T form) where T : Form
        {
            form.StartPosition = FormStartPosition.Manual;
            form.Location = new Point(-4000, -4000);
            form.Show();
            Pump(() => false, 300);
            return form;
        }

        static void Pump(Func<bool> done, int ms)
        {
            // done is checked before each 50 ms pass, so a condition already true returns at once;
            // on timeout it returns silently and callers assert afterwards. With () => false and
            // 300 ms it runs six passes.
            for (int waited = 0; !done() && waited < ms; waited += 50) { Application.DoEvents(); Thread.Sleep(50); }
        }

        /// <summary>
        /// Single throws when no control, or more than one, of that type carries the name anywhere
        /// under root.
        /// </summary>
        static T Find<T>(Control root, string name) where T : Control { return root.Controls.Find(name, true).OfType<T>().Single(); }

        // Runs press (a Print button), accepts the print dialog it opens, and waits (bounded) for the PDF printer's file.
        static string Print(Action press)
        {
            // If the folder does not exist yet, every PDF found later counts as new.
            var before = new HashSet<string>(Directory.Exists(Printed) ? Directory.GetFiles(Printed, "*.pdf") : new string[0]);
            // The WinForms timer ticks on the UI thread; while press shows the dialog modally, the
            // ticks still arrive through the dialog's own message loop, so the dialog can be
            // accepted while press has not returned.
            using (var timer = new System.Windows.Forms.Timer { Interval = 100 })
            {
                timer.Tick += delegate
                {
                    var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal && f.Text == "Print" && f.AcceptButton != null);
                    // The timer stops before clicking, so the accept button is pressed only once
                    // even if another tick comes before the dialog closes.
                    if (dialog != null) { timer.Stop(); ((Button)dialog.AcceptButton).PerformClick(); }
                };
                timer.Start();
                press();
            }
            string file = null;
            // A file only counts once PdfPig can open it, since the printer may still be writing
            // it; the lambda assigns file as it checks, and the wait is bounded at 60 s.
            Pump(() => (file = Directory.Exists(Printed) ? Directory.GetFiles(Printed, "*.pdf").FirstOrDefault(f => !before.Contains(f) && Whole(f)) : null) != null, 60000);
            Assert.True(file != null, "the PDF printer wrote nothing into " + Printed);
            return file;
        }

        static bool Whole(string pdf)
        {
            // Any exception while opening is read as a file not yet complete.
            try { using (PdfDocument.Open(pdf)) return true; }
            catch (Exception) { return false; }
        }

        static string[] Pages(string pdf)
        {
            // One string per page, the page's words joined by single spaces.
            using (var document = PdfDocument.Open(pdf)) return document.GetPages().Select(p => string.Join(" ", p.GetWords().Select(w => w.Text))).ToArray();
        }

        // The Code 128 values of the symbols printed on each page, read from the page's image row by row with the
        // program's own pattern table (InventoryBarcode.Patterns); a row that does not read as a whole symbol is skipped.
        static string[] Barcodes(string pdf)
        {
            // Each page must carry exactly one image that converts to PNG; rows are tried from the
            // top, and the first row that decodes gives the page's value, or null if none does.
            using (var document = PdfDocument.Open(pdf))
                return document.GetPages().Select(p =>
                {
                    byte[] png;
                    Assert.True(p.GetImages().Single().TryGetPng(out png), "the label image cannot be read");
                    using (var image = new Bitmap(new MemoryStream(png)))
                        return Enumerable.Range(0, image.Height).Select(y => Code128(image, y)).FirstOrDefault(v => v != null);
                }).ToArray();
        }

        /// <summary>
        /// Dark means brightness under 0.5; light pixels before the first dark one are skipped, so
        /// runs alternate dark, light, dark starting with a bar.
        /// </summary>
        static string Code128(Bitmap image, int y)
        {
            var runs = new List<int>();
            bool dark = false;
            for (int x = 0; x < image.Width; x++)
            {
                bool d = image.GetPixel(x, y).GetBrightness() < 0.5f;
                if (runs.Count == 0 && !d) continue;
                if (runs.Count == 0 || d != dark) { runs.Add(0); dark = d; }
                runs[runs.Count - 1]++;
            }
            // A trailing light run is the margin after the last bar and is dropped.
            if (runs.Count > 0 && !dark) runs.RemoveAt(runs.Count - 1);
            // 13 runs is the least a symbol can have: six for the start symbol and seven for the
            // stop pattern.
            if (runs.Count < 13) return null;
            // The start symbol spans 11 modules in its six runs, so their total divided by 11 is
            // one module's width in pixels; each run then becomes a single digit of modules.
            double module = runs.Take(6).Sum() / 11.0;
            string widths = string.Concat(runs.Select(r => (int)Math.Round(r / module)));
            var codes = new List<int>();
            int at = 0;
            // Six digits make one symbol, looked up in the program's pattern table (-1 when
            // absent); the loop stops while at least seven digits remain for the stop pattern.
            // With 25 digits it reads at 0, 6 and 12, then leaves the last seven.
            for (; at + 7 < widths.Length; at += 6) codes.Add(Array.IndexOf(InventoryBarcode.Patterns, widths.Substring(at, 6)));
            // Rejected unless there are a start, at least one data symbol and a check symbol, the
            // start is 105 (Start Code C), every symbol was found, and the rest starts with the
            // stop pattern.
            if (codes.Count < 3 || codes[0] != 105 || codes.Contains(-1) || !widths.Substring(at).StartsWith(InventoryBarcode.Patterns[106])) return null;
            int check = codes[0];
            // The check symbol is the start value plus each data value times its position, modulo
            // 103. For data 39 and 78: 105 + 39 + 2 × 78 = 300, and 300 mod 103 = 94, so the last
            // symbol must be 94.
            for (int i = 1; i < codes.Count - 1; i++) check += i * codes[i];
            // In Code C each data value is two digits, so 39 and 78 give "3978"; D2 keeps a
            // leading zero, as in 5 giving "05".
            return check % 103 == codes.Last() ? string.Concat(codes.Skip(1).Take(codes.Count - 2).Select(c => c.ToString("D2", CultureInfo.InvariantCulture))) : null;
        }

        // Sales > Share: the issued invoice is made into a PDF by the browser control and handed to the e-mail
        // draft; without a mail client (MAPI fails here) the window names the PDF to attach by hand.
        [Fact]
        public void ShareMakesThePdfOfTheIssuedInvoiceForTheMailDraft()
        {
            using (var w = new Ws())
            {
                var d = w.Invoice(w.Item("3978818"));
                using (var form = Shown(new SalesShareForm(w.Ims, d)))
                {
                    Find<TextBox>(form, "shareEmail").Text = "client@example.test";
                    Find<Button>(form, "shareEmailDraft").PerformClick();
                    var status = Find<Label>(form, "shareStatus");
                    // The status is awaited for up to 60 s because the PDF is rendered before the
                    // mail attempt fails.
                    Pump(() => status.Text.StartsWith(L.T("share.mailFailed")), 60000);
                    // The status must be exactly two lines: the failure message, then the path of
                    // the PDF that was made.
                    string[] lines = status.Text.Split(new[] { Environment.NewLine }, StringSplitOptions.None);
                    Assert.True(lines.Length == 2 && lines[0] == L.T("share.mailFailed"), status.Text);
                    // The first argument is the expected prefix: the PDF must lie under the
                    // workspace's documents/share folder and be named after the invoice number.
                    Assert.StartsWith(Path.Combine(w.Dir, "documents", "share", "Document-" + d.No), lines[1]);
                    string text = Pages(lines[1])[0];
                    Assert.Contains(d.No, text);
                    Assert.Contains("SYNTHETIC TEST COMPANY", text);
                }
            }
        }

        // Setup > Edit layout: Preview shows the rendered layout in the window's browser control: the control draws the
        // page, and the company's name is read off its pixels.
        [Fact]
        public void LayoutPreviewOpensInItsBrowserControl()
        {
            using (var w = new Ws())
            using (var form = Shown(new CompanyLayoutForm(w.Ims, CompanyProfileStore.Load(w.Ims), "")))
            {
                var preview = Find<WebView2>(form, "layoutPreviewView");
                Find<Button>(form, "layoutPreview").PerformClick();
                // Preview must load a local file into the window's own control, and no separate
                // open-preview button may exist.
                Pump(() => preview.Source != null, 10000);
                Assert.True(preview.Source != null && preview.Source.IsFile && File.Exists(preview.Source.LocalPath));
                Assert.Empty(form.Controls.Find("layoutOpenPreview", true));
                string shot = Path.Combine(w.Dir, "preview.png");
                // A control that has not painted yet draws one flat colour, so the shot is retaken
                // for up to 30 s until it shows something.
                Pump(() => Drawn(preview, shot), 30000);
                Assert.True(Drawn(preview, shot), "the browser control drew nothing");
                // tesseract with stdout as its output base prints the recognized text; stderr is
                // read asynchronously so a full error pipe cannot block the process while stdout
                // is read to the end.
                var ocr = new System.Diagnostics.ProcessStartInfo("tesseract", "\"" + shot + "\" stdout") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
                // Limits tesseract's OpenMP worker threads to one.
                ocr.EnvironmentVariables["OMP_THREAD_LIMIT"] = "1";
                using (var p = System.Diagnostics.Process.Start(ocr))
                {
                    p.BeginErrorReadLine();
                    string text = p.StandardOutput.ReadToEnd();
                    p.WaitForExit();
                    // Upper-cased so the name matches however tesseract recognizes its case.
                    Assert.Contains("SYNTHETIC TEST COMPANY", text.ToUpperInvariant());
                }
            }
        }

        // Saves what the control draws into file; true when it is not one flat colour.
        static bool Drawn(Control control, string file)
        {
            // The PNG is rewritten on every call, so the file left behind is the last shot taken.
            using (var image = new Bitmap(control.Width, control.Height))
            {
                control.DrawToBitmap(image, new Rectangle(Point.Empty, image.Size));
                image.Save(file, System.Drawing.Imaging.ImageFormat.Png);
                // Every eighth pixel in each direction is compared with the top-left one; any
                // difference counts as drawn.
                Color first = image.GetPixel(0, 0);
                for (int y = 0; y < image.Height; y += 8)
                    for (int x = 0; x < image.Width; x += 8)
                        if (image.GetPixel(x, y) != first) return true;
                return false;
            }
        }

        // Trade fairs > hotel payment: the checkout page opens in the browser control and stays there (no page off the
        // safe addresses is followed); Refresh status reports the return; a browser that cannot start reports failure.
        [Fact]
        public void HotelPaymentOpensTheCheckoutAndReportsThroughItsEvents()
        {
            const string checkout = "https://pay.example.com/checkout/session-1";
            // The token is forty 'a' characters; profile is the temporary folder the test later
            // replaces with a file to keep the browser from starting.
            string token = new string('a', 40), profile = Path.Combine(Path.GetTempPath(), "KKHotelPaymentBrowser");
            using (var form = Shown(new Form()))
            using (var view = new FairHotelPaymentView())
            {
                form.Controls.Add(view);
                bool returned = false;
                view.Returned += () => returned = true;
                view.ShowPayment(checkout, token);
                var browser = Find<WebView2>(view, "hotelPaymentView");
                Pump(() => browser.Source != null, 10000);
                Assert.Equal(checkout, browser.Source?.AbsoluteUri);
                // A navigation to another address is tried from inside the control; after 300 ms
                // the source must still be the checkout page.
                browser.CoreWebView2.Navigate("http://127.0.0.1/elsewhere");
                Pump(() => false, 300);
                Assert.Equal(checkout, browser.Source.AbsoluteUri);
                // Returned is asserted right after the click without pumping, so the view must
                // raise it during the click.
                Find<Button>(view, "hotelPaymentReturn").PerformClick();
                Assert.True(returned);

                // Directory.Delete throws if the folder is absent, so this relies on the first
                // ShowPayment having created it; a plain file under the same name then stands in
                // its way.
                Directory.Delete(profile, true);
                File.WriteAllText(profile, "");
                try
                {
                    view.ShowPayment(checkout, token);
                    // The label is looked for one level below the view's direct children.
                    Pump(() => view.Controls.OfType<Control>().SelectMany(c => c.Controls.OfType<Label>()).Any(l => l.Text == L.T("hotelPaymentUnavailable")), 5000);
                    Assert.Contains(view.Controls.OfType<Control>().SelectMany(c => c.Controls.OfType<Label>()), l => l.Text == L.T("hotelPaymentUnavailable"));
                }
                finally { File.Delete(profile); }
            }
        }

        // Inventory > Barcode labels > Print: one 70 x 35 mm page per copy asked, item by item, each with the item's Code 128.
        [Fact]
        public void BarcodeLabelsPrintOnePagePerCopyWithTheirCode128()
        {
            using (var w = new Ws())
            {
                var a = w.Item("3978818");
                var b = w.Item("LF9325");
                using (var form = Shown(new InventoryBarcodeForm(w.Ims, new[] { a.Id, b.Id })))
                {
                    Find<NumericUpDown>(form, "barcodeCopies").Value = 2;
                    // The pause lets the form handle the new copy count before printing.
                    Pump(() => false, 300);
                    var print = Find<FlowLayoutPanel>(form, "barcodeActions").Controls.OfType<Button>().Single(x => x.Text == "Print labels…");
                    string pdf = Print(print.PerformClick);
                    string va = InventoryBarcode.Value(w.Ims, a.Id), vb = InventoryBarcode.Value(w.Ims, b.Id);
                    // Copies come grouped by item, in the order the ids were given: both copies of
                    // the first item, then both of the second.
                    Assert.Equal(new[] { va, va, vb, vb }, Barcodes(pdf));
                }
            }
        }

        // Inventory > Shipping labels > Print: one page per copy, each the label of its item (here as Code 128).
        [Fact]
        public void ShippingLabelsPrintOnePagePerCopy()
        {
            using (var w = new Ws())
            {
                var a = w.Item("3978818");
                var model = new ShippingLabelModel { Code = InventoryBarcode.Value(w.Ims, a.Id), ItemName = a.Name, Reference = a.Number, Brand = a.Brand,
                    SenderCompany = "SYNTHETIC TEST COMPANY", SenderAddress = "Alger", RecipientCompany = "Client Test", RecipientAddress = "Oran", Copies = 2 };
                using (var form = Shown(new ShippingLabelForm(w.Ims, new List<ShippingLabelModel> { model })))
                {
                    // The second format is chosen; the model's Copies of 2 is what gives two
                    // pages.
                    Find<ComboBox>(form, "shippingLabelFormat").SelectedIndex = 1;
                    string pdf = Print(() => Find<Button>(form, "shippingLabelPrint").PerformClick());
                    Assert.Equal(new[] { model.Code, model.Code }, Barcodes(pdf));
                }
            }
        }

        // Local records > Print selected record: the record on screen is printed.
        [Fact]
        public void LocalRecordPrintsTheSelectedRecord()
        {
            using (var w = new Ws())
            {
                var d = w.Invoice(w.Item("3978818"));
                // The reader opens the workspace folder, where the one invoice made just before is
                // the only document, so the first row of docs.tsv is that invoice.
                using (var form = Shown(new LocalRecordsForm(new LocalRecordsReader(w.Dir))))
                {
                    var sections = Find<ComboBox>(form, "recordSection");
                    sections.SelectedItem = sections.Items.Cast<LocalRecordsReader.Section>().Single(s => s.FileName == "docs.tsv");
                    var grid = Find<DataGridView>(form, "recordRows");
                    grid.Rows[0].Selected = true;
                    // The invoice number must appear on the first printed page.
                    Assert.Contains(d.No, Pages(Print(() => Find<Button>(form, "recordPrint").PerformClick()))[0]);
                }
            }
        }
    }
}
