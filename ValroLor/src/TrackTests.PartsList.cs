/*
 * UI checks for the parts list and the windows around it, run against a live MainForm through the
 * get and call delegates, which fetch controls by name and invoke methods by name. Each block puts
 * the form into a state, waits with Pump so queued window messages are handled, then reports one
 * result through Ok. The language index, the window size and the chosen tabs are shared by every
 * block, so the finally clause puts the language and size back. PasteCorpus builds a list of test
 * strings without repeats from fixed pastes and generated container numbers.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

namespace ValroLor
{
    public static partial class TrackTests
    {
        private static void PartsListTests(MainForm m, Func<string, object> get,
            Func<string, object[], object> call, string dir)
        {
            // The language and size are saved here so the finally clause can restore them however
            // the tests end.
            int savedLang = L.Cur;
            Size before = m.Size;
            try
            {
                // 1. The hint's measure. GDI and GDI+ answer differently, so a box
                //    sized with one could clip under the other.
                TabControl mainTabs = (TabControl)get("mainTabs");
                // The tab has to be selected before the hint is measured, so the hint has been
                // laid out at the size being tested.
                mainTabs.SelectedTab = (TabPage)get("pgFinder");
                ((TabControl)get("tabs")).SelectedTab = (TabPage)get("tl");
                // Pump lets the tab change and its layout finish before anything is read.
                Pump();
                Label hint = (Label)get("hintList");
                Control grid = (Control)get("listBox");
                List<string> clipped = new List<string>();
                List<string> sizes = new List<string>();
                // The outer loop walks the five language indexes, and L.Codes[i] gives each entry
                // its label.
                for (int i = 0; i < 5; i++)
                {
                    // For each language the wide size comes first and the narrow one second, so
                    // the sizes list ends with ten entries.
                    foreach (int wv in new[] { 1180, 1024 })
                    {
                        // The language is applied only at 1180 px, and the 1024 pass keeps it.
                        // Swapping the two widths would run the 1024 check in the previous
                        // language.
                        if (wv == 1180)
                        {
                            m.Size = new Size(wv, 760);
                            Pump();
                            L.Cur = i;
                            call("ApplyLanguage", new object[0]);
                            Pump();
                        }
                        else
                        {
                            m.Size = new Size(wv, 760);
                            Pump();
                        }
                        Size lc = hint.ClientSize;
                        // The padding is removed so that w and h are the room the text really has.
                        int w = lc.Width - hint.Padding.Horizontal, h = lc.Height - hint.Padding.Vertical;
                        // the WHOLE hint: paste, drop a file, click a line - not just its first words
                        int wanted = TextRenderer.MeasureText(hint.Text, hint.Font, new Size(w, 0),
                            TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak).Height;
                        // Despite its name, lines is the GDI+ height in pixels, rounded up so that
                        // a fractional height counts as a whole pixel.
                        int lines; using (var g = hint.CreateGraphics()) lines = (int)Math.Ceiling(g.MeasureString(hint.Text, hint.Font, w).Height);
                        if (Math.Max(wanted, lines) > h
                            || grid.Top < hint.Bottom || !hint.Text.Contains(L.T("clickForAll")) || !hint.Text.Contains(L.T("dropHint")))
                            clipped.Add(L.Codes[i] + "@" + wv + " needs " + wanted + "/" + lines + " has " + h
                                + (grid.Top < hint.Bottom ? " (box over it)" : ""));
                        // Heights are logged for every pass, not only the failing ones, so the
                        // message shows how the hint grew in each language.
                        sizes.Add(L.Codes[i] + "@" + wv + " " + hint.Height);
                    }
                }
                Ok(clipped.Count == 0, "screen: Parts list - the hint (paste, drop a file, click a line) is whole at 1180 and 1024"
                    + " px in the 5 languages, as GDI and GDI+ draw it, the box under it (heights "
                    + string.Join(", ", sizes.ToArray()) + ")" + (clipped.Count > 0 ? ": " + string.Join(" | ", clipped.ToArray()) : ""));
                // The form goes back to the wide size so the later blocks lay out the same way.
                m.Size = new Size(1180, 760);
                Pump();

                // 2. A combo box the user types in: with its list open, Enter and Escape
                //    reach the list and close it; once closed, the two keys are eaten.
                mainTabs.SelectedTab = (TabPage)get("pgLanded");
                ((TabControl)get("lcTabs")).SelectedTab = (TabPage)get("lcTabTrack");
                Pump();
                ComboBox port = (ComboBox)get("tkPod");
                List<string> keyState = new List<string>();
                // This starts false when the port box has no items or cannot be typed in, and the
                // &= updates below can never make it true again.
                bool keysSilent = port.Items.Count > 0 && port.DropDownStyle == ComboBoxStyle.DropDown;
                // restore the entry text afterwards so neither key leaves the port changed
                string entryText = port.Text;
                int[] keysToTry = { 13, 27 };                 // Enter, then Escape
                foreach (int key in keysToTry)
                {
                    port.Focus();
                    Pump();
                    // The key messages go to the Edit child window, which is the text field inside
                    // the combo box. If that handle is zero, the check fails below.
                    IntPtr inner = FindWindowEx(port.Handle, IntPtr.Zero, "Edit", null);
                    port.DroppedDown = true;
                    Pump();
                    // The test reads back whether the list really opened, because only an open
                    // list proves the keys reach it.
                    bool openBefore = port.DroppedDown;
                    // While the list is open, the filter must not swallow the key, or the list
                    // would never close.
                    bool eaten = Quiet.Eats(inner, key);
                    int code = key == 13 ? (int)Keys.Return : (int)Keys.Escape;
                    // The key goes down, then its character, then back up, mirroring a real
                    // keystroke. WM_CHAR carries the character code, and for these two keys that
                    // equals the key code.
                    PostMessage(inner, 0x100, (IntPtr)code, IntPtr.Zero);       // WM_KEYDOWN
                    PostMessage(inner, 0x102, (IntPtr)key, IntPtr.Zero);        // WM_CHAR
                    PostMessage(inner, 0x101, (IntPtr)code, IntPtr.Zero);       // WM_KEYUP
                    Pump();
                    bool closedAfter = !port.DroppedDown;
                    // One key counts as passed only if the Edit was found, the list was open, the
                    // key was not eaten, and the list then closed.
                    keysSilent &= inner != IntPtr.Zero && openBefore && !eaten && closedAfter;
                    keyState.Add((key == 13 ? "Enter" : "Escape") + ": open " + openBefore
                        + ", eaten " + eaten + ", closed " + closedAfter);
                    // The list is forced shut if still open, so the next key starts from the same
                    // state.
                    if (port.DroppedDown) { port.DroppedDown = false; Pump(); }
                }
                // The Edit handle is looked up again after the loop, when the list is closed.
                IntPtr innerEnd = FindWindowEx(port.Handle, IntPtr.Zero, "Edit", null);
                // With the list closed, both keys must now be eaten.
                keysSilent &= Quiet.Eats(innerEnd, 13) && Quiet.Eats(innerEnd, 27);
                port.Text = entryText;
                Ok(keysSilent, "screen: no 'ding' - the port box (a combo box the user types in) closes its open list on Enter and on Escape with the filter installed; once closed the two keys are eaten again ("
                    + string.Join("; ", keyState.ToArray()) + ")");

                // 3. Invoices that cannot be read, in French: each says why.
                mainTabs.SelectedTab = (TabPage)get("pgFinder");
                ((TabControl)get("tabs")).SelectedTab = (TabPage)get("tl");
                Pump();
                // Index 1 is chosen before the case table is built, so L.T returns the texts that
                // the invoice message boxes should show in that language.
                L.Cur = 1;
                call("ApplyLanguage", new object[0]);

                string pl = Path.Combine(dir, "parts-list");
                // Files left from an earlier run are removed so that every case reads only what
                // this run writes.
                if (Directory.Exists(pl)) Directory.Delete(pl, true);
                Directory.CreateDirectory(pl);
                // save writes the bytes under the given name and returns the full path for the
                // case table.
                Func<string, byte[], string> save = (n, b) => {
                    string path = Path.Combine(pl, n); File.WriteAllBytes(path, b); return path;
                };
                // what a printed invoice looks like when someone hands it back: a photo, a binary file,
                // a scan, and a document we can open but not read
                string jpg = save("photo facture.jpg", new byte[] {
                    0xFF,0xD8,0xFF,0xE0,0,0x10,0x4A,0x46,0x49,0x46,0,1,1,0,0,1,0,1,0,0,65,66 });
                // This writes 4000 bytes where every seventh one is zero and the rest are capital
                // letters: i=0 gives 0, i=1 gives 66, and i=7 gives 0 again.
                string csv = save("export.csv", Enumerable.Range(0, 4000).Select(i => (byte)(i % 7 == 0 ? 0 : 65 + i % 26)).ToArray());
                string pdfBody = "%PDF-1.4\n1 0 obj\n<< /Type /Catalog /Pages 2 0 R >>\nendobj\n2 0 obj\n<< /Type /Pages /Kids [3 0 R] /Count 1 >>\nendobj\n3 0 obj\n<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Contents 4 0 R >>\nendobj\n4 0 obj\n<< /Length 0 >>\nstream\n\nendstream\nendobj\n";
                // This is the same PDF body with a trailer that has no Encrypt entry, and its
                // single page has an empty content stream.
                string pdf = save("scan.pdf", Encoding.ASCII.GetBytes(pdfBody + "trailer\n<< /Root 1 0 R >>\n%%EOF\n"));
                // the same shape with Encrypt in the trailer
                string prot = save("protected.pdf", Encoding.ASCII.GetBytes(
                    pdfBody + "5 0 obj\n<< /Filter /Standard /V 1 /R 2 /O <00> /U <00> /P -4 >>\nendobj\ntrailer\n<< /Root 1 0 R /Encrypt 5 0 R >>\n%%EOF\n"));
                // a workbook cut in half
                string full = Path.Combine(pl, "full.xlsx");
                InvoiceImport.WriteXlsx(full, new List<KeyValuePair<string, List<string[]>>> {
                    new KeyValuePair<string, List<string[]>>("PI", new List<string[]> {
                        new[] { "Part No.", "Qty" },
                        new[] { "3978818", "2" } })
                }, null);
                var whole = File.ReadAllBytes(full);
                // Only the first half of the valid workbook's bytes is kept, so the file ends
                // partway through.
                string torn = save("cut.xlsx", whole.Take(whole.Length / 2).ToArray());
                // a well-formed workbook with nothing on it: says so too
                string empty = Path.Combine(pl, "empty.xlsx");
                // This sheet is well formed but has no rows at all.
                InvoiceImport.WriteXlsx(empty, new List<KeyValuePair<string, List<string[]>>> {
                    new KeyValuePair<string, List<string[]>>("PI", new List<string[]>()) }, null);

                string[][] cases = {
                    new[] { jpg, L.T("invPicture") },
                    new[] { csv, L.T("invNotTable") },
                    new[] { pdf, L.T("invScanned") },
                    new[] { prot, L.T("invProtected") },
                    new[] { torn, L.T("invDamaged") },
                    new[] { empty, L.T("invNothing") }
                };
                List<string> wrong = new List<string>();
                foreach (string[] c in cases)
                {
                    // Each box is counted from this point, so the case needs exactly one new box.
                    // Anything else is reported as a count instead of a text.
                    int boxCount = Quiet.Boxes.Count;
                    call("OpenInvoice", new object[] { c[0] });
                    string said = Quiet.Boxes.Count == boxCount + 1 ? Quiet.Boxes[Quiet.Boxes.Count - 1]
                        : "(" + (Quiet.Boxes.Count - boxCount) + " boxes)";
                    if (said != c[1]) wrong.Add(Path.GetFileName(c[0]) + ": " + said);
                }
                Ok(wrong.Count == 0, "screen: Open invoice - a photo, a binary file, a scanned PDF, a protected PDF, a workbook cut short and an empty sheet each say why in French, in a box a test run only records (no box on the screen, no sound)"
                    + (wrong.Count > 0 ? ": " + string.Join(" | ", wrong.ToArray()) : ""));

                // 4. A file dropped on the list is read after the drop returns, not during it.
                ListView list = (ListView)get("listView");
                DataObject drop = new DataObject();
                StringCollection dropped = new StringCollection();
                dropped.Add(jpg);
                drop.SetFileDropList(dropped);
                int boxesBefore = Quiet.Boxes.Count;
                // The protected OnDragDrop is called through reflection, so a drop is simulated
                // without a real OLE drag.
                MethodInfo onDragDrop = typeof(Control).GetMethod("OnDragDrop", BindingFlags.Instance | BindingFlags.NonPublic);
                onDragDrop.Invoke(list, new object[] {
                    new DragEventArgs(drop, 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy) });
                // The count is taken before Pump, so any box here would mean the file was read
                // inside the drop handler.
                int boxesDuring = Quiet.Boxes.Count;
                Pump();
                int boxesAfter = Quiet.Boxes.Count;
                // After one Pump there must be exactly one new box, and it must carry the picture
                // text, because the dropped file is the JPEG case.
                Ok(boxesDuring == boxesBefore && boxesAfter == boxesBefore + 1 && Quiet.Boxes.Last() == L.T("invPicture"),
                    "screen: Parts list - a file dropped on the list is read just after the drop returns (boxes during the drop "
                    + (boxesDuring - boxesBefore) + ", just after " + (boxesAfter - boxesBefore) + ")");

                string prYear, prYe2, prPlain, prB;
                bool prYearPdf, prYe2Pdf, prPlainPdf, prBPdf;
                // In these four calls, format 2 gives .pdf and format 1 gives .xlsx. A name that
                // already ends in .pdf or .XLSX keeps its own type and case, whatever format is
                // passed, and the out flag reports whether the result is a PDF.
                prYear = MainForm.PriceRequestPath("Price request - PI NO.SN20261015", 2, out prYearPdf);
                prYe2 = MainForm.PriceRequestPath("Price request - PI 2026-018", 1, out prYe2Pdf);
                prPlain = MainForm.PriceRequestPath("x.pdf", 1, out prPlainPdf);
                prB = MainForm.PriceRequestPath("x.XLSX", 2, out prBPdf);
                Ok(prYearPdf && prYear == "Price request - PI NO.SN20261015.pdf" && !prYe2Pdf && prYe2 == "Price request - PI 2026-018.xlsx"
                    && prPlainPdf && prPlain == "x.pdf" && !prBPdf && prB == "x.XLSX",
                    "price request: PDF chosen for 'Price request - PI NO.SN20261015' -> .pdf (" + prYear + "); Excel -> .xlsx; a typed .pdf / .xlsx keeps its type");

                // a supplier's folder under the finder's datastore
                var stDoc = (ImsStore)get("ims");
                // The long name is stored for the window checks, and an empty folder with that
                // name is created beside the test supplier.
                longName = "SHIYAN SUNON AUTOMOBILE PARTS CO., LTD - HUBEI EXPORT DEPARTMENT";
                sup = Path.Combine(Dossiers.Root(stDoc.Folder), "Test Supplier");
                // The supplier folder is recreated empty so that it holds only the three files
                // written below.
                if (Directory.Exists(sup)) Directory.Delete(sup, true);
                Directory.CreateDirectory(sup);
                Directory.CreateDirectory(Path.Combine(Dossiers.Root(stDoc.Folder), longName));
                // The text rows are tab separated with CRLF line ends.
                File.WriteAllText(Path.Combine(sup, "PI 2026-018.txt"),
                    "SHIYAN TEST AUTO PARTS CO., LTD\r\nItem\tPart No.\tQty\r\n1\t3978818\t2\r\n");
                string bl = Path.Combine(sup, "BILL OF LADING MEDUHT123456.pdf");
                PdfTable.Write(bl,
                    new[] { "BILL OF LADING", "MEDITERRANEAN SHIPPING COMPANY S.A.", "B/L No. MEDUHT123456",
                        "SAY: ONE (1) CONTAINER ONLY. IN WITNESS WHEREOF ... ONE OF WHICH BEING ACCOMPLISHED, THE OTHERS TO STAND VOID." },
                    new[] { "Description" }, new[] { 1f },
                    new List<PdfTableRow> { new PdfTableRow { Cells = new[] { "Spare parts for diesel engines" } } }, "");
                string order = Path.Combine(sup, "Sunon order 2.xlsx");
                InvoiceImport.WriteXlsx(order, new List<KeyValuePair<string, List<string[]>>> {
                    new KeyValuePair<string, List<string[]>>("Order", new List<string[]> {
                        new[] { "No.", "Description", "Part No.", "Qty", "Unit" },
                        new[] { "21", "Gasket set, type ABCU", "3803000", "5", "pc" },
                        new[] { "22", "Oil seal, type JUJU", "3804304", "40", "pc" } })
                }, null);
                // Both lists are reset here and read only after ShowDossiers returns, so they hold
                // only what was recorded while this window was open.
                docInfo = new List<string>(); docBad = new List<string>();
                // ShowDossiers blocks while its window is open, so checks are made from the
                // timer's Tick (DocumentsWindowCheck.CheckWindow). Stop and Dispose sit in
                // finally so the timer cannot fire after the window is gone.
                ticks = 0; seen = false; timer = new Timer { Interval = 100 };
                timer.Tick += new DocumentsWindowCheck { main = new FormRef { m = m }, pl = pl }.CheckWindow;
                timer.Start();
                try { call("ShowDossiers", new object[] { "Test Supplier" }); } finally { timer.Stop(); timer.Dispose(); }
                // The check passes only if seen was set while the window was open and no problem
                // was recorded in docBad.
                bool good = seen && docBad.Count == 0;
                Ok(good, "screen: Documents (French) - columns fit the list, a long supplier name scrolls sideways, 'PI ...' typed proforma and the B/L typed from its name, plain checklist marks, 'Track from the B/L' with the invoice selected, or the supplier's order ('type JUJU<TAB>3804304' no container), reads the B/L (MSC by its prefix, not ONE by the clause) and says so, 'Remove' answers No in a test run, a dropped file is copied just after the drop ("
                    + string.Join("; ", docInfo.ToArray()) + ")"
                    + (!seen ? ": the window did not open" : "") + (docBad.Count > 0 ? ": " + string.Join(" | ", docBad.ToArray()) : ""));
            }
            catch (Exception ex) { Ok(false, "screen: Parts list tests: " + (ex.InnerException ?? ex)); }
            finally { L.Cur = savedLang; call("ApplyLanguage", new object[0]); m.Size = before; Pump(); }
        }

        // Every past paste: the fixed ones, then each base with its check digit under
        // every slip, every form and every context, without repeats.
        private static List<string> PasteCorpus()
        {
            // A list and a set are used together: the list keeps first-seen order, and the set
            // drops repeats.
            List<string> all = new List<string>();
            HashSet<string> seen = new HashSet<string>();
            Action<string> add = s => { if (seen.Add(s)) all.Add(s); };
            foreach (string fixedPaste in PastFixed) add(fixedPaste);
            foreach (string pastBase in PastBases)
            {
                // Each base gets its ISO 6346 check digit, written with invariant digits so the
                // current culture cannot change them.
                string box = pastBase + Iso6346.CheckDigit(pastBase).ToString(CultureInfo.InvariantCulture);
                // Distinct removes repeated slips here, and add still removes any repeated final
                // strings.
                foreach (string slip in PastSlips(box).Distinct())
                    foreach (string form in PastForms(slip))
                        foreach (string context in PastContexts)
                            add(context.Replace("{0}", form));
            }
            return all;
        }
    }
}
