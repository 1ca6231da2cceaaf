/*
 * Runs a delayed background prebuild of brand and shared catalogue sessions, allowing at most two
 * recorded automatic rebuilds per catalogue root and only when disk space permits. Reacts when
 * catalogue preparation ends, loads the Caterpillar catalogue on demand and shows its source
 * evidence in a paged dialog. Handles Ctrl+V on the Parts list tab: a clipboard image is saved as
 * a temporary PNG and opened through the reviewed-import loader. A busy flag, a pending path and a
 * capture path track who owns each temporary file until it is deleted. Also sends commerce tab
 * pages to their tour descriptions.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace ValroLor
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Re-checks PrebuildActive before every step, so stopping the prebuild takes effect
        /// between brands rather than in the middle of one. Exceptions are swallowed, and the
        /// finally block resets cataloguePrebuildRunning to 0 on every exit, including early
        /// returns.
        /// </summary>
        void RunCataloguePrebuild(string first)
        {
            try
            {
                // Blocks the calling thread for five seconds before any catalogue work starts.
                System.Threading.Thread.Sleep(5000);
                if (!PrebuildActive) return;
                var manager = CatalogueManager();
                string shared = manager.RootDirectory("shared", dataFile);
                // Without the shared catalogue's current.txt, no brand or shared preparation is
                // attempted.
                if (!File.Exists(Path.Combine(shared, "current.txt"))) return;
                var brands = new HashSet<string>(StringComparer.Ordinal);
                // The HashSet skips repeats, so if first is "VOLVO" the Volvo session is prepared
                // once, first in order; a null first is skipped.
                foreach (string brand in new[] { first, "DEUTZ", "VOLVO", "CATERPILLAR", "PERKINS", "HYUNDAI" })
                {
                    if (brand == null || !brands.Add(brand)) continue;
                    if (!PrebuildActive) return;
                    // Only DEUTZ and VOLVO get a catalogue root. The other brands pass a null
                    // root, so Prepare never starts an automatic build for them.
                    var domain = brand == "DEUTZ" ? "deutz" : brand == "VOLVO" ? "volvo" : null;
                    string root = domain == null ? null : manager.RootDirectory(domain, dataFile);
                    // The result is ignored, so one brand that fails to prepare does not stop the
                    // loop.
                    Prepare(root, build => PreparedBrandSession(brand, build));
                }
                if (!PrebuildActive) return;
                // If the shared catalogue cannot be prepared, the BOSCH and manufacturer sessions
                // are skipped.
                if (Prepare(shared, build => PreparedSharedCatalogue(build)) == null) return;
                if (!PrebuildActive) return;
                Prepare(null, build => PreparedBrandSession("BOSCH", false));
                if (!PrebuildActive) return;
                Prepare(null, build => PreparedManufacturerSession(false));
            }
            catch (Exception)
            {
            }
            finally
            {
                System.Threading.Interlocked.Exchange(ref cataloguePrebuildRunning, 0);
            }
        }

        /// <summary>
        /// First calls prepare(false) to use what already exists; on success it deletes the root's
        /// attempt counter. It builds with prepare(true) only if a root with current.txt exists,
        /// AutomaticBuildAllowed agrees and the prebuild is still active. The attempt is recorded
        /// before building, so a build that never returns still counts toward the limit. Any
        /// exception yields null.
        /// </summary>
        object Prepare(string root, Func<bool, object> prepare)
        {
            try
            {
                var prepared = prepare(false);
                if (prepared != null)
                {
                    if (root != null) RecordAutomaticBuild(root, false);
                    return prepared;
                }
                if (root == null || !File.Exists(Path.Combine(root, "current.txt")) ||
                    !AutomaticBuildAllowed(root) || !PrebuildActive) return null;
                RecordAutomaticBuild(root, true);
                prepared = prepare(true);
                if (prepared != null) RecordAutomaticBuild(root, false);
                return prepared;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Requires a 64-bit OS, free space on the root's volume of at least the larger of 1 GiB or
        /// 2.5 times the biggest catalogue-*.sqlite file, and fewer than two recorded attempts.
        /// </summary>
        static bool AutomaticBuildAllowed(string root)
        {
            if (!Environment.Is64BitOperatingSystem) return false;
            long largest = 0;
            foreach (string file in Directory.GetFiles(root, "catalogue-*.sqlite"))
                largest = Math.Max(largest, new FileInfo(file).Length);
            // Integer arithmetic: a 600 MB largest file needs 1500 MB free, while a 200 MB file
            // gives 500 MB, so the 1 GiB floor applies.
            long required = Math.Max(1024L * 1024 * 1024, largest * 5 / 2);
            string volume = Path.GetPathRoot(Path.GetFullPath(root));
            var drive = new DriveInfo(volume);
            if (drive.AvailableFreeSpace < required) return false;
            return AutomaticAttempts(root) < 2;
        }

        /// <summary>
        /// Reads the attempt counter. A missing file, a file of 64 bytes or more, unparsable text
        /// or a negative value counts as 0 attempts.
        /// </summary>
        static int AutomaticAttempts(string root)
        {
            try
            {
                string file = Path.Combine(root, "automatic-builds.txt");
                int value;
                return File.Exists(file) && new FileInfo(file).Length < 64 &&
                    int.TryParse(File.ReadAllText(file).Trim(), out value) && value >= 0 ? value : 0;
            }
            catch (Exception)
            {
                // A read error reports 2, which makes AutomaticBuildAllowed refuse the build.
                return 2;
            }
        }

        /// <summary>
        /// Starting increments the stored count. Finishing deletes the file, which resets the count
        /// to 0. Write or delete errors are ignored, so a failed write leaves the previous count in
        /// place.
        /// </summary>
        static void RecordAutomaticBuild(string root, bool starting)
        {
            try
            {
                string file = Path.Combine(root, "automatic-builds.txt");
                if (starting) File.WriteAllText(file, (AutomaticAttempts(root) + 1).ToString(System.Globalization.CultureInfo.InvariantCulture));
                else if (File.Exists(file)) File.Delete(file);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Ignored while abandonedPreparations is positive or the form is being disposed. On error
        /// it shows the unavailable text, and only touches hint1 when the finder tab has no
        /// catalogue session yet.
        /// </summary>
        void CataloguePreparationEnded(Exception error)
        {
            if (abandonedPreparations > 0 || IsDisposed || Disposing) return;
            if (error != null)
            {
                if (status != null) status.Text = L.T("unified.unavailable");
                if (CatalogueFinderSelected && finderCatalogSession == null && hint1 != null)
                    hint1.Text = L.T("unified.unavailable");
                return;
            }
            if (status != null) status.Text = L.T("unified.ready");
            try
            {
                // After a successful preparation the finder catalogue is opened and the search
                // rerun only when the finder is idle and has no session. Otherwise, when Volvo is
                // selected and its search catalogue is still missing, the Volvo catalogue is
                // loaded instead.
                if (FinderReadAllowed && consistentFinderReady && CatalogueFinderSelected && finderCatalogSession == null && !finderLoading)
                {
                    EnsureFinderCatalogue();
                    RunPartSearch();
                }
                else if (volvoPanel != null && VolvoSelected && !consistentFinderReady && volvoSearchCatalog == null)
                {
                    EnsureVolvoLoaded();
                }
            }
            catch (Exception)
            {
            }
        }

        bool CaterpillarSelected { get { return brandBox != null && CaterpillarCatalog.Selected(PaidFinderBrand); } }

        void BuildCaterpillarCatalogue()
        {
            CaterpillarText.T("notice");
            // Caterpillar is added to the brand list only outside a trial, and the loaded
            // catalogue is disposed when the form closes.
            if (!TrialCatalogue.IsActive) brandBox.Items.Add("Caterpillar");
            FormClosed += (s, e) =>
            {
                if (caterpillarCatalogue != null) caterpillarCatalogue.Dispose();
            };
        }

        CaterpillarCatalog GetCaterpillarCatalogue()
        {
            RequireFinderRead();
            // Reloads when nothing is loaded or the loaded catalogue reports that it is
            // unavailable.
            if (caterpillarCatalogue == null || !caterpillarCatalogue.Available)
                caterpillarCatalogue = CaterpillarCatalog.Load(CaterpillarCatalog.DefaultDirectory);
            return caterpillarCatalogue;
        }

        /// <summary>
        /// Nulling the field after Dispose makes the next GetCaterpillarCatalogue call load a fresh
        /// copy.
        /// </summary>
        void CloseCaterpillarCatalogue()
        {
            if (caterpillarCatalogue != null)
            {
                caterpillarCatalogue.Dispose();
                caterpillarCatalogue = null;
            }
        }

        /// <summary>
        /// Shows the catalogue's evidence rows for the selected part, 64 per page. The total is
        /// read once when the dialog opens. With no selected part, the total is 0 and no rows are
        /// listed.
        /// </summary>
        void ShowCaterpillarCatalogueTools()
        {
            RequireFinderRead();
            var catalog = GetCaterpillarCatalogue();
            string id = finderSelectedPart == null ? null : finderSelectedPart.Id;
            int page = 0;
            int total = id == null ? 0 : catalog.EvidenceCount(id);
            using (var dialog = new Form { Text = CaterpillarText.T("sources"), Font = Font, Icon = Icon,
                Size = new Size(980, 650), MinimumSize = new Size(700, 430), StartPosition = FormStartPosition.CenterParent })
            {
                var text = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true,
                    WordWrap = false, ScrollBars = ScrollBars.Both };
                var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, WrapContents = true };
                var previous = new Button { Text = CaterpillarText.T("previous"), AutoSize = true };
                var next = new Button { Text = CaterpillarText.T("next"), AutoSize = true };
                var count = TextAccessController.Content(new Label { AutoSize = true, Margin = new Padding(6) });
                bar.Controls.AddRange(new Control[] { previous, next, count });
                dialog.Controls.Add(text);
                dialog.Controls.Add(bar);
                // Rebuilds the whole text for the current page and checks read access again on
                // each refresh.
                Action refresh = () =>
                {
                    RequireFinderRead();
                    var builder = new StringBuilder();
                    builder.AppendLine(CaterpillarText.T("notice")).AppendLine()
                        .AppendLine("CATERPILLAR · " + catalog.Generation)
                        .AppendLine(catalog.Count.ToString(System.Globalization.CultureInfo.CurrentCulture) + " · " + catalog.PairCount.ToString(System.Globalization.CultureInfo.CurrentCulture));
                    if (!catalog.Available) builder.AppendLine(CaterpillarText.T("unavailable"));
                    if (id != null)
                        foreach (var row in catalog.EvidencePage(id, page * 64, 64))
                            builder.AppendLine().AppendLine(row.Title + " · " + row.Publisher)
                                .AppendLine(row.Edition + " · " + row.Page).AppendLine(row.Url).AppendLine(row.Note);
                    text.Text = builder.ToString();
                    // With 150 rows on page 1 this shows "65–128 / 150"; on page 2 it shows
                    // "129–150 / 150" and Next is disabled because 3 × 64 ≥ 150.
                    count.Text = total == 0 ? "0" :
                        (page * 64 + 1).ToString() + "–" + Math.Min(total, (page + 1) * 64).ToString() + " / " + total.ToString();
                    previous.Enabled = page > 0;
                    next.Enabled = (page + 1) * 64 < total;
                };
                previous.Click += (s, e) => { if (page > 0) { --page; refresh(); } };
                next.Click += (s, e) => { if ((page + 1) * 64 < total) { ++page; refresh(); } };
                // When read access is lost while the dialog is open, the shown evidence is cleared
                // and both paging buttons are disabled.
                ObservePlanDialog(dialog, () =>
                {
                    if (!FinderReadAllowed) { text.Clear(); previous.Enabled = next.Enabled = false; }
                });
                refresh();
                dialog.ShowDialog(this);
            }
        }

        // A complete Part List image cannot be checked by lookups until it has a
        // local path, but the native clipboard exposes only decoded image data.
        // Under a dedicated Part List tab, our Ctrl+V accelerator therefore saves its
        // own PNG into a per-instance temporary folder and then uses the existing
        // staged reviewed-import loader.
        // Windows recognizes Ctrl+V as paste at several layers before a child text
        // box receives it.  Keeping the whole Parts-tab paste inside the accelerator
        // makes the private busy flag independent of dialog nesting.

        void InitializePartListClipboardPaste()
        {
            // Runs once per form. On disposal it deletes both the kept capture file and any
            // pending file, then tries to remove the temporary folder.
            if (partListClipboardInitialized) return;
            partListClipboardInitialized = true;
            Disposed += (s, e) =>
            {
                ReleasePartListClipboardCapture();
                DeletePartListClipboardFile(partListClipboardPendingPath);
                partListClipboardPendingPath = null;
                CleanPartListClipboardDirectory();
            };
        }

        /// <summary>
        /// A handle qualifies only when the enabled form shows the finder page with the tl tab
        /// selected, and the handle belongs to tabs, tl or a control inside tl on this form.
        /// </summary>
        bool IsPartListClipboardTarget(IntPtr handle)
        {
            if (IsDisposed || Disposing || !Enabled || mainTabs == null || tabs == null || tl == null ||
                !ReferenceEquals(mainTabs.SelectedTab, pgFinder) || !ReferenceEquals(tabs.SelectedTab, tl)) return false;
            var target = Control.FromChildHandle(handle);
            if (target == null || target.FindForm() != this) return false;
            return ReferenceEquals(target, tabs) || ReferenceEquals(target, tl) || tl.Contains(target);
        }

        /// <summary>
        /// Ctrl+V anywhere else, or without finder read and "imports" access, gets the normal base
        /// handling. A second Ctrl+V while an image is still pending is swallowed. Every failure
        /// path deletes the pending file, clears the busy flag and returns true, so the keystroke
        /// is consumed.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message message, Keys keyData)
        {
            if (keyData != (Keys.V | Keys.Control) || !IsPartListClipboardTarget(message.HWnd))
                return base.ProcessCmdKey(ref message, keyData);
            if (!FinderReadAllowed || !PlanAccess.Has("imports")) return base.ProcessCmdKey(ref message, keyData);
            if (partListClipboardPasteBusy) return true;
            partListClipboardPasteBusy = true;
            try
            {
                ImportedPartAdapter.Guard();
                var clipboard = Clipboard.GetDataObject();
                bool hasImage = ClipboardPartListImage.HasImage(clipboard);
                // Usable text, or text with no image, is left to the focused control's normal
                // paste, and the busy flag is cleared first.
                if (ClipboardPartListImage.HasUsableText(clipboard) ||
                    (!hasImage && ClipboardPartListImage.HasText(clipboard)))
                {
                    partListClipboardPasteBusy = false;
                    return base.ProcessCmdKey(ref message, keyData);
                }
                // A copied file is checked only when there is no image. It is opened later through
                // BeginInvoke, as a Part List image when the format is supported and as an invoice
                // otherwise.
                string copied = hasImage ? null : ClipboardPartListImage.CopiedFile(clipboard);
                if (copied != null)
                {
                    partListClipboardPasteBusy = false;
                    BeginInvoke((Action)(() =>
                    {
                        if (IsDisposed || Disposing) return;
                        if (PartListImageInput.IsSupportedFile(copied)) OpenPartListImage(copied);
                        else OpenInvoice(copied);
                    }));
                    return true;
                }
                if (!hasImage) throw new InvalidDataException(ImportedPartText.T(
                    "Copy a screenshot or image, then press Ctrl+V in Parts list.",
                    "Copiez une capture ou une image, puis appuyez sur Ctrl+V dans la liste de pièces.",
                    "Copie una captura o imagen y pulse Ctrl+V en Lista de piezas.",
                    "Kopieren Sie einen Screenshot oder ein Bild und drücken Sie in der Teileliste Strg+V.",
                    "请复制截图或图片，然后在零件清单中按 Ctrl+V。"));
                using (var captured = ClipboardPartListImage.ReadOwnedNativeClipboard(clipboard))
                {
                    // Guard runs again after the clipboard read, before anything is written to
                    // disk.
                    ImportedPartAdapter.Guard();
                    // The folder name is chosen once per form, but the folder is recreated on each
                    // paste because cleanup removes it when it is empty.
                    if (partListClipboardDirectory == null)
                        partListClipboardDirectory = Path.Combine(Path.GetTempPath(), "ValroLor-clipboard-" +
                            Guid.NewGuid().ToString("N"));
                    Directory.CreateDirectory(partListClipboardDirectory);
                    partListClipboardPendingPath = Path.Combine(partListClipboardDirectory,
                        "Pasted screenshot - " + Guid.NewGuid().ToString("N") + ".png");
                    ClipboardPartListImage.Save(captured, partListClipboardPendingPath);
                }
                // The busy flag stays set until the deferred read's finally block clears it.
                BeginInvoke((Action)ReadPendingPartListClipboardImage);
                // Keep the focused Parts list from turning an owned image copy into
                // a native rich-text stock paste.
                return true;
            }
            catch (System.Runtime.InteropServices.ExternalException)
            {
                WarnPartListClipboard(ImportedPartText.T(
                    "The clipboard is busy or unavailable. Copy the screenshot again and retry Ctrl+V.",
                    "Le presse-papiers est occupé ou indisponible. Recopiez la capture et réessayez Ctrl+V.",
                    "El portapapeles está ocupado o no está disponible. Copie la captura otra vez y pulse Ctrl+V.",
                    "Die Zwischenablage ist belegt oder nicht verfügbar. Kopieren Sie den Screenshot erneut und drücken Sie Strg+V.",
                    "剪贴板忙或不可用。请重新复制截图，再按 Ctrl+V。"));
            }
            catch (Exception error)
            {
                WarnPartListClipboard(error.Message);
            }
            DeletePartListClipboardFile(partListClipboardPendingPath);
            partListClipboardPendingPath = null;
            partListClipboardPasteBusy = false;
            CleanPartListClipboardDirectory();
            return true;
        }

        /// <summary>
        /// When the reviewed import reports this PNG as its source, the file moves from pending to
        /// capture ownership, and the finally block then has no pending file to delete. In every
        /// other case the pending file is deleted and the busy flag is cleared.
        /// </summary>
        void ReadPendingPartListClipboardImage()
        {
            string pending = partListClipboardPendingPath;
            try
            {
                if (IsDisposed || Disposing || string.IsNullOrEmpty(pending)) return;
                ImportedPartAdapter.Guard();
                OpenReviewedInvoice(pending);
                if (reviewedImportResults != null && string.Equals(reviewedImportResults.SourcePath, pending, StringComparison.OrdinalIgnoreCase))
                {
                    partListClipboardCapturePath = pending;
                    partListClipboardPendingPath = null;
                }
            }
            catch (Exception error)
            {
                if (!IsDisposed && !Disposing) WarnPartListClipboard(error.Message);
            }
            finally
            {
                DeletePartListClipboardFile(partListClipboardPendingPath);
                partListClipboardPendingPath = null;
                partListClipboardPasteBusy = false;
                CleanPartListClipboardDirectory();
            }
        }

        void WarnPartListClipboard(string text)
        {
            Quiet.Box(this, text, ImportedPartText.T("Paste Part List image", "Coller une image de liste",
                "Pegar imagen de lista", "Teilelistenbild einfügen", "粘贴清单图片"),
                MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
        }

        /// <summary>
        /// Clears lastInvoicePath only when it refers to this capture, so a later action does not
        /// reuse a deleted file.
        /// </summary>
        void ReleasePartListClipboardCapture()
        {
            string captured = partListClipboardCapturePath;
            partListClipboardCapturePath = null;
            if (captured != null && string.Equals(lastInvoicePath, captured, StringComparison.OrdinalIgnoreCase))
                lastInvoicePath = null;
            DeletePartListClipboardFile(captured);
            CleanPartListClipboardDirectory();
        }

        /// <summary>
        /// Null or empty paths are ignored, and IO and access errors are swallowed, so callers can
        /// call this on any exit path.
        /// </summary>
        static void DeletePartListClipboardFile(string path)
        {
            if (string.IsNullOrEmpty(path)) return;
            try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        void CleanPartListClipboardDirectory()
        {
            if (string.IsNullOrEmpty(partListClipboardDirectory)) return;
            // The non-recursive delete fails while any file remains, so the folder disappears only
            // after its last temporary file is gone.
            try { Directory.Delete(partListClipboardDirectory, false); }
            // Windows may retain a screenshot-preview handle briefly after disposal.
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Pages other than these five get no tour steps here.
        /// </summary>
        void DescribeCommerceTour(TabPage page, ModuleTourBuilder tour)
        {
            if (page == pgInv) { DescribeInventoryTour(tour); return; }
            if (page == pgSales) { DescribeSalesTour(tour); return; }
            if (page == pgClients) { DescribeCustomersTour(tour); return; }
            if (page == pgRep) { DescribeReportsTour(tour); return; }
            if (page == pgCurrency) DescribeCurrencyTour(tour);
        }
    }
}
