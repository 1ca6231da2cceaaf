/*
 * Runs a local OCR read of a file behind a modal progress dialog, then either returns the read
 * result directly or lets the user review the extracted lines first. PartOcrUi.Read shows
 * PartOcrProgressForm, which runs PartOcrImport.Read on a BackgroundWorker with a cancellation
 * token and hands back a PartOcrDocument. When the document needs review, PartOcrReviewForm binds
 * its Lines to an editable grid beside a preview of each source page. On accept, it calls
 * PartOcrImport.Reviewed on that same document. Read disposes the document only after both dialogs
 * have closed.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
namespace ValroLor
{
    public static class PartOcrUi
    {
        /// <summary>
        /// Returns null on cancellation, an ImportResult carrying only Error when the read failed,
        /// document.Original when no review is needed, and otherwise the reviewed result or null if
        /// the review is cancelled.
        /// </summary>
        public static ImportResult Read(IWin32Window owner, string path)
        {
            using (PartOcrProgressForm form = new PartOcrProgressForm(path))
            {
                // The progress form leaves Error empty when the read was cancelled, so an empty
                // Error maps to null and anything else is reported as a failed import.
                if (form.ShowDialog(owner) != DialogResult.OK) return form.Error == "" ? null : new ImportResult { Error = form.Error };
                using (PartOcrDocument document = form.Document)
                {
                    // Warnings get a message box only on this path; on the review path they are
                    // shown in the review form's notes box instead.
                    if (!document.NeedsReview) { if (document.Warnings.Count > 0) Quiet.Box(owner, String.Join("\r\n", document.Warnings.ToArray()), "Local PDF read", MessageBoxButtons.OK, MessageBoxIcon.Information); return document.Original; }
                    using (PartOcrReviewForm review = new PartOcrReviewForm(document)) return review.ShowDialog(owner) == DialogResult.OK ? review.Result : null;
                }
            }
        }
    }
    public sealed class PartOcrProgressForm : Form
    {
        /// <summary>
        /// The cancellation source is shared by the Cancel button, the closing handler and the
        /// worker, which passes its token to PartOcrImport.Read.
        /// </summary>
        private readonly string path; private readonly CancellationTokenSource cancellation = new CancellationTokenSource(); private readonly System.ComponentModel.BackgroundWorker worker = new System.ComponentModel.BackgroundWorker(); private readonly Label status; private readonly Button cancel;
        public PartOcrDocument Document; public string Error = "";
        public PartOcrProgressForm(string path)
        {
            this.path = path; bool picture = PartListImageInput.IsSupportedFile(path); Text = ImportedPartText.K(picture ? "prog.titlePicture" : "prog.titleDocument"); FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = ShowInTaskbar = false; ClientSize = new Size(500, 136); MinimumSize = Size; StartPosition = FormStartPosition.CenterParent;
            status = TextAccessController.Content(new Label { Location = new Point(15, 12), Size = new Size(470, 48), UseMnemonic = false, Text = ImportedPartText.K(picture ? "prog.textPicture" : "prog.textDocument") }); Controls.Add(status);
            Controls.Add(new ProgressBar { Name = "ocrProgressBar", Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 30, Location = new Point(15, 66), Size = new Size(470, 16) });
            cancel = new Button { Text = ImportedPartText.K("review.cancel"), Size = new Size(120, 28), Location = new Point(365, 96), UseMnemonic = false }; Controls.Add(cancel);
            cancel.Click += delegate { CancelRead(); };
            // Runs on the worker thread and touches only the path and the token, never the form's
            // controls.
            worker.DoWork += delegate(object sender, System.ComponentModel.DoWorkEventArgs e) { e.Result = PartOcrImport.Read(this.path, cancellation.Token); };
            worker.RunWorkerCompleted += delegate(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
            {
                // A cancelled read leaves Error empty, so Read treats it as a user cancel rather
                // than a failure.
                if (e.Error != null) { if (!(e.Error is OperationCanceledException)) Error = e.Error.Message; DialogResult = DialogResult.Cancel; }
                else { Document = (PartOcrDocument)e.Result; if (cancellation.IsCancellationRequested) { Document.Dispose(); Document = null; DialogResult = DialogResult.Cancel; } else DialogResult = DialogResult.OK; }
                Close();
            };
            // The work starts only once the dialog is visible. RunWorkerCompleted runs after
            // IsBusy has gone false, so the Close there passes the FormClosing check.
            Shown += delegate { worker.RunWorkerAsync(); };
            // Closing while the read is running becomes a cancellation request, and the form stays
            // open until the completed handler closes it.
            FormClosing += delegate(object sender, FormClosingEventArgs e) { if (worker.IsBusy) { e.Cancel = true; CancelRead(); } };
        }
        private void CancelRead() { cancellation.Cancel(); cancel.Enabled = false; status.Text = ImportedPartText.K("prog.cancelling"); }
        /// <summary>
        /// Document is deliberately left alone here, because the caller takes it and disposes it.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing) { worker.Dispose(); cancellation.Dispose(); } base.Dispose(disposing); }
    }
    public sealed class PartOcrReviewForm : Form
    {
        /// <summary>
        /// rows wraps document.Lines rather than copying it, so checkbox edits, cell edits and
        /// manual rows all land in the document that PartOcrImport.Reviewed later reads.
        /// </summary>
        private readonly PartOcrDocument document; private readonly DataGridView grid; private readonly System.ComponentModel.BindingList<PartOcrLine> rows; private readonly TextBox evidence; private readonly PictureBox preview; private readonly Label sourceTitle; private readonly ComboBox sourcePages; public ImportResult Result;
        public PartOcrReviewForm(PartOcrDocument document)
        {
            this.document = document; Text = "Review photo / scanned parts — local OCR"; Size = new Size(1180, 760); MinimumSize = new Size(760, 540); StartPosition = FormStartPosition.CenterParent; this.Font = new Font("Segoe UI", 9F);
            FlowLayoutPanel footer = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 46, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(5) };
            Button accept = new Button { Text = "Match checked references", AutoSize = true }, cancel = new Button { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel }, add = new Button { Text = "Add manual reference", AutoSize = true };
            footer.Controls.Add(accept); footer.Controls.Add(cancel); footer.Controls.Add(add); Controls.Add(footer); CancelButton = cancel;
            SplitContainer body = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Vertical, SplitterDistance = 760 }; Controls.Add(body); body.BringToFront();
            TextBox notes = new TextBox { Dock = DockStyle.Top, Height = 100, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Text = "Check each row to include it. Edit reference and optional quantity using the source page and original line. O/0 and I/1 are never repaired. Matching uses only checked references; quantities are for this review.\r\n" + String.Join("\r\n", document.Warnings.ToArray()) };
            // The fill-docked split container is brought back in front so it is laid out after the
            // top notes box and bottom footer and takes only the space they leave.
            Controls.Add(notes); body.BringToFront();
            rows = new System.ComponentModel.BindingList<PartOcrLine>(document.Lines);
            grid = new DataGridView { Name = "ocrEvidenceGrid", Dock = DockStyle.Fill, AutoGenerateColumns = false, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false, AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.DisplayedCells, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false, DataSource = rows };
            grid.Columns.Add(new DataGridViewCheckBoxColumn { DataPropertyName = "Included", HeaderText = "Use", Width = 40 });
            // Only Reference, Quantity and the Use checkbox are editable; page, line number,
            // original text and warnings stay read-only evidence.
            AddColumn("PageDisplay", "Page", 50, true); AddColumn("Number", "Line", 45, true); AddColumn("Reference", "Reviewed reference", 155, false); AddColumn("Quantity", "Qty (optional)", 100, false); AddColumn("OriginalText", "Original extracted line", 280, true); AddColumn("Warning", "Review warnings", 280, true);
            body.Panel1.Controls.Add(grid);
            evidence = new TextBox { Name = "ocrOriginalLine", Dock = DockStyle.Bottom, Height = 100, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical }; body.Panel2.Controls.Add(evidence);
            sourceTitle = new Label { Dock = DockStyle.Top, Height = 34, Text = "Original source page" }; Panel pageBar = new Panel { Dock = DockStyle.Top, Height = 64 }; sourcePages = new ComboBox { Name = "ocrSourcePage", Dock = DockStyle.Bottom, DropDownStyle = ComboBoxStyle.DropDownList };
            foreach (CompanySourcePage page in document.Source.Pages) sourcePages.Items.Add(page);
            // The preview is brought to front so it fills the space left between the page bar and
            // the evidence box.
            pageBar.Controls.Add(sourceTitle); pageBar.Controls.Add(sourcePages); body.Panel2.Controls.Add(pageBar); preview = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.WhiteSmoke }; body.Panel2.Controls.Add(preview); preview.BringToFront();
            // The first page is selected before SelectionChanged is hooked, so the preview is
            // populated even before any grid row is current.
            sourcePages.SelectedIndexChanged += delegate { ShowPage(); }; if (sourcePages.Items.Count > 0) sourcePages.SelectedIndex = 0; grid.SelectionChanged += delegate { ShowEvidence(); };
            // Bad cell input suppresses the grid's default error dialog instead of raising an
            // exception.
            grid.DataError += delegate(object sender, DataGridViewDataErrorEventArgs e) { e.ThrowException = false; };
            // A manual row takes the selected page's number, or 0, with line number 0. Focus moves
            // to cell 3, which is the Reviewed reference column after Use, Page and Line.
            add.Click += delegate { rows.Add(new PartOcrLine(sourcePages.SelectedItem is CompanySourcePage ? ((CompanySourcePage)sourcePages.SelectedItem).Number : 0, 0, "[Manual entry: verify against the original file]") { Warning = "Manual reference; original file must be checked." }); grid.CurrentCell = grid.Rows[grid.Rows.Count - 1].Cells[3]; };
            // Both commits push a pending cell edit into the bound PartOcrLine before Reviewed
            // reads the document; without them the last typed value could be missed. Any failure,
            // including no checked rows, keeps the dialog open with a warning.
            accept.Click += delegate { grid.EndEdit(); BindingContext[rows].EndCurrentEdit(); try { ImportResult reviewed = PartOcrImport.Reviewed(document); if (reviewed.Lines.Count == 0) throw new InvalidDataException("Check at least one reviewed reference to match."); Result = reviewed; DialogResult = DialogResult.OK; Close(); } catch (Exception ex) { Quiet.Box(this, ex.Message, "Review references", MessageBoxButtons.OK, MessageBoxIcon.Warning); } };
            // The split is sized once the container has its real width. For example, a width of
            // 1164 with a 4-pixel splitter gives 1160*60/100 = 696, and that value is never
            // allowed below 380.
            Shown += delegate { body.Panel1MinSize = 380; body.Panel2MinSize = 220; body.SplitterDistance = Math.Max(380, (body.ClientSize.Width - body.SplitterWidth) * 60 / 100); ShowEvidence(); };
        }
        private void AddColumn(string property, string title, int width, bool readOnly) { grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = property, HeaderText = title, Width = width, ReadOnly = readOnly, DefaultCellStyle = new DataGridViewCellStyle { WrapMode = DataGridViewTriState.True } }); }
        private void ShowEvidence()
        {
            PartOcrLine line = grid.CurrentRow == null ? null : grid.CurrentRow.DataBoundItem as PartOcrLine;
            if (line == null) { ShowPage(); return; }
            CompanySourcePage page = document.Source.Pages.FirstOrDefault(x => x.Number == line.Page);
            // Setting SelectedItem may already trigger ShowPage, but ShowPage is called again so
            // an unchanged selection still refreshes. The evidence text is set afterwards because
            // ShowPage clears it. Page numbers are zero-based, so page 0 is shown as "Original
            // page 1".
            if (page != null) sourcePages.SelectedItem = page; ShowPage(); evidence.Text = line.OriginalText; sourceTitle.Text = "Original page " + (line.Page + 1) + ", line " + line.Number;
        }
        private void ShowPage()
        {
            // The previous bitmap is detached before it is disposed, so the PictureBox never
            // paints a disposed image.
            CompanySourcePage page = sourcePages.SelectedItem as CompanySourcePage; Image old = preview.Image; preview.Image = null; if (old != null) old.Dispose(); evidence.Text = "";
            if (page == null) return; sourceTitle.Text = "Original page " + (page.Number + 1);
            if (!File.Exists(page.ImagePath)) return;
            // The longer side is capped at 1600, so 3200x2400 scales by 0.5 to 1600x1200 while
            // smaller images keep scale 1. Copying into a new Bitmap inside the using releases the
            // file handle, and Max(1, ...) prevents a zero-sized bitmap.
            try { using (Image source = Image.FromFile(page.ImagePath)) { double scale = Math.Min(1.0, 1600.0 / Math.Max(source.Width, source.Height)); preview.Image = new Bitmap(source, new Size(Math.Max(1, (int)(source.Width * scale)), Math.Max(1, (int)(source.Height * scale)))); } }
            catch { sourceTitle.Text += " (preview unavailable; check original file)"; }
        }
        /// <summary>
        /// Releases the last scaled preview bitmap, which this form created in ShowPage.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing && preview != null && preview.Image != null) { preview.Image.Dispose(); preview.Image = null; } base.Dispose(disposing); }
    }
}
