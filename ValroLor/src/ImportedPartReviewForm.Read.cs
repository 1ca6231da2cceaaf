using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace ValroLor
{
    public sealed partial class ImportedPartReviewForm : Form
    {
        static string K(string key) { return ImportedPartText.K(key); }
        static string F(string key, params object[] values) { return ImportedPartText.F(key, (values)); }

        readonly ImportedPartDocument document;
        readonly IMixedBrandResolver resolver;
        readonly DataGridView grid = new DataGridView();
        readonly ComboBox mode = new ComboBox();
        readonly TextBox single = new TextBox();
        readonly TextBox evidence = new TextBox();
        readonly Label message = TextAccessController.Content(new Label());
        readonly Label how = new Label();
        readonly CheckBox showAll = new CheckBox();
        readonly System.Windows.Forms.Timer access = new System.Windows.Forms.Timer();
        readonly System.Windows.Forms.Timer brandTyped = new System.Windows.Forms.Timer();

        public ImportedPartDocument Result { get; private set; }

        public bool RequireQuantities
        {
            get { return requireQuantities; }
            set { requireQuantities = value; ApplyHow(); }
        }

        public bool TickRecognised { get; set; }

        public bool HideLinesWithoutNumber { get; set; }

        // Forty percent of the form at most; the grid keeps the rest so it stays readable even
        // with several columns open.
        int PanelWidth()
        {
            // Before the panel is placed, the form's own width is the measure. After that, its
            // parent's width is.
            Control host = sourcePanel == null || sourcePanel.Parent == null ? (Control)this : sourcePanel.Parent;
            int clientWidth = host.ClientSize.Width;
            // Integer arithmetic: 1000 * 40 / 100 gives 400, and any fraction is dropped.
            int want = clientWidth * 40 / 100;
            // The floor is 260 pixels or thirty percent, whichever is larger. When the grid takes
            // more than that leaves, this floor wins over the grid.
            int least = Math.Max(260, clientWidth * 30 / 100);
            // What the grid actually claims -- a fixed step back from the form
            // could strand that many pixels behind a helper one pixel too wide.
            int gridNeeds = grid.Columns.Cast<DataGridViewColumn>().Where(c => c.Visible)
                .Sum(c => c.AutoSizeMode == DataGridViewAutoSizeColumnMode.Fill ? c.MinimumWidth : c.Width)
                + SystemInformation.VerticalScrollBarWidth + 4; // 4 = the grid's Margin.Right
            // The toolbar stays on one line, so its widest part is a floor --
            // sized to the text so no label is painted over its neighbour.
            int toolbar = top == null ? 0 : top.Controls.Cast<Control>().Where(c => c != showAll || showAll.Visible)
                .Select(c => c.PreferredSize.Width + c.Margin.Horizontal).DefaultIfEmpty(0).Max() + top.Padding.Horizontal + 4;
            // Worked example at 1000px with a grid needing 700: want 400, least 300, 1000 - 700 =
            // 300, so the panel gets 300. The outer Max keeps the width at 1 or more when the form
            // is very narrow.
            return Math.Max(1, Math.Min(want, Math.Max(least, clientWidth - Math.Max(gridNeeds, toolbar))));
        }

        // The source pages beside the grid, with a list to pick one; the first is shown.
        internal void AttachSourcePages(IEnumerable<CompanySourcePage> pages)
        {
            List<CompanySourcePage> all = pages.ToList();
            // An empty list leaves the form without a panel. ApplyHow then keeps the help text
            // that has no picture in it.
            if (all.Count == 0) return;
            // Width for the list and the picture together. Only before the window
            // exists: putting the whole screen back would undo a maximised one.
            if (!IsHandleCreated)
            {
                int wide = Room().Width;
                // The form only grows here, up to 1340 pixels. It never shrinks below the width it
                // already has.
                if (wide > Width) Width = Math.Min(1340, wide);
            }

            sourcePanel = new Panel { Dock = DockStyle.Right };
            sourcePanel.Width = PanelWidth();

            sourcePreview = new PictureBox
            {
                Dock = DockStyle.Fill,
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.WhiteSmoke
            };

            sourcePages = new ComboBox { Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList, FormattingEnabled = true };
            sourcePages.Format += delegate(object sender, ListControlConvertEventArgs e)
            {
                CompanySourcePage page = e.ListItem as CompanySourcePage;
                // The page numbers are zero-based. Number 0 is shown as page 1.
                if (page != null) e.Value = F("review.page", page.Number + 1);
            };
            foreach (CompanySourcePage page in all) sourcePages.Items.Add(page);

            sourcePanel.Controls.Add(sourcePreview);
            sourcePanel.Controls.Add(sourcePages);
            // Into the body, right of the grid.
            body.Controls.Add(sourcePanel);
            // Sending it to the back makes it dock before the Fill grid, so it takes the right
            // edge and the grid keeps what is left.
            sourcePanel.SendToBack();

            // The handler is attached before the index is set. Setting the index to 0 then shows
            // the first page through it.
            sourcePages.SelectedIndexChanged += delegate { ShowSourcePage(); };
            sourcePages.SelectedIndex = 0;

            // The help line keeps its height, so the panel has to be counted for it.
            ApplyHow();
        }

        void ShowSourcePage()
        {
            // The previous bitmap is released before a new one is loaded. Otherwise every page
            // change would keep one image alive.
            Image old = sourcePreview.Image;
            sourcePreview.Image = null;
            if (old != null) old.Dispose();
            CompanySourcePage page = sourcePages.SelectedItem as CompanySourcePage;
            // A missing file leaves the preview empty, with no message.
            if (page == null || !File.Exists(page.ImagePath)) return;
            try
            {
                // Draw at most 1600px outright: Zoom only scales down, and even a
                // shrunken view of a very large scan allocates a great deal of memory.
                using (Image original = Image.FromFile(page.ImagePath))
                {
                    // The longer side becomes at most 1600. For example, a 3200x2400 scan gives
                    // scale 0.5 and is shown at 1600x1200. Smaller images keep scale 1.
                    double scale = Math.Min(1.0, 1600.0 / Math.Max(original.Width, original.Height));
                    // Each side is at least 1 pixel, so a very thin image still makes a valid
                    // bitmap.
                    Bitmap shown = new Bitmap(original, new Size(Math.Max(1, (int)(original.Width * scale)), Math.Max(1, (int)(original.Height * scale))));
                    // The preview must read like the source page: honours an EXIF
                    // Orientation tag; a picture without one is left exactly as drawn.
                    try { Upright(original, shown); } catch (Exception) { }
                    // The PictureBox now holds the only reference to the scaled copy.
                    // ShowSourcePage or Dispose releases it. The original is disposed by the using
                    // block.
                    sourcePreview.Image = shown;
                }
            }
            catch (Exception) { message.Text = K("err.preview"); }
        }

        // Turn a bitmap to match its EXIF Orientation tag. Most scanners emit 1.
        internal static void Upright(Image original, Bitmap shown)
        {
            const int Tag = 274;
            // Tag 274 is the EXIF Orientation tag. An image without it keeps its pixels as they
            // are.
            if (Array.IndexOf(original.PropertyIdList, Tag) < 0) return;
            PropertyItem item = original.GetPropertyItem(Tag);
            if (item == null || item.Value == null || item.Value.Length < 2) return;
            RotateFlipType turn;
            // The value is read as a 16-bit number in the machine's byte order. Values outside 2
            // to 8, including 1, leave the image unchanged.
            switch (BitConverter.ToUInt16(item.Value, 0))
            {
                case 2: turn = RotateFlipType.RotateNoneFlipX; break;
                case 3: turn = RotateFlipType.Rotate180FlipNone; break;
                case 4: turn = RotateFlipType.Rotate180FlipX; break;
                case 5: turn = RotateFlipType.Rotate90FlipX; break;
                case 6: turn = RotateFlipType.Rotate90FlipNone; break;
                case 7: turn = RotateFlipType.Rotate270FlipX; break;
                case 8: turn = RotateFlipType.Rotate270FlipNone; break;
                default: return;
            }
            // The rotation is applied to the scaled copy only. The file and the original image are
            // not changed.
            shown.RotateFlip(turn);
        }

        // Show the parts to the person and return what they approved, or null. The dialog works on a copy.
        public static ImportedPartDocument Review(IWin32Window owner, ImportedPartDocument document, IMixedBrandResolver resolver)
        {
            // Guard is called before the form is built. It may throw, and the exception goes to
            // the caller.
            ImportedPartAdapter.Guard();
            using (ImportedPartReviewForm form = new ImportedPartReviewForm(document, resolver))
                return form.ShowDialog(owner) == DialogResult.OK ? form.Result : null;
        }

        public ImportedPartReviewForm(ImportedPartDocument source, IMixedBrandResolver resolver)
        {
        ImportedPartAdapter.Guard();
        // A null document or resolver is refused before any control is built.
        if (source == null || resolver == null) throw new ArgumentNullException();
        // Edits land on the copy, so a cancelled dialog leaves the caller's document unchanged.
        document = ImportedPartAdapter.Copy(source);
        this.resolver = resolver;
        Text = K("review.title");
        // Most of the screen: roomier than a phone-sized box, never off the edge.
        Size room = Room();
        // The form is 1200x780 at most, and smaller on a small screen. Room() already takes off a
        // margin and the zoom.
        Size = new Size(Math.Min(1200, room.Width), Math.Min(780, room.Height));
        // The minimum size is never larger than the room, so the form can always fit on the
        // screen.
        MinimumSize = new Size(Math.Min(850, room.Width), Math.Min(580, room.Height));
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            MinimizeBox = false;
            Font = new Font("Segoe UI", 9F);

            top = new FlowLayoutPanel { Dock = DockStyle.Top, Padding = new Padding(6, 6, 6, 2), AutoSize = true };
            mode.DropDownStyle = ComboBoxStyle.DropDownList;
            mode.Items.AddRange(new object[] { K("review.single"), K("review.mixed") });
            // Wide enough that "Gjithçka në një markë" is never cut -- FlowLayoutPanel
            // draws past its client edge rather than shrinking.
            int natural = 120, width = TextRenderer.MeasureText(K("review.single"), Font).Width;
            { int longest = TextRenderer.MeasureText(K("review.mixed"), Font).Width; mode.Width = Math.Max(natural, Math.Max(width, longest) + 34); }
            // Any brand mode other than Single selects the second entry, Mixed.
            mode.SelectedIndex = document.BrandMode == ImportedBrandMode.Single ? 0 : 1;
            single.Width = 180;
            single.Text = document.SingleBrand;
            top.Controls.Add(Pair(new Label { Text = K("review.mode"), AutoSize = true, Padding = new Padding(0, 5, 0, 0), UseMnemonic = false }, mode));
            top.Controls.Add(Pair(new Label { Text = K("review.singleName"), AutoSize = true, Padding = new Padding(10, 5, 0, 0), UseMnemonic = false }, single));
            Button manual = new Button { Name = "importAddManualReference", Text = K("review.manual"), AutoSize = true, UseMnemonic = false };
            top.Controls.Add(manual);
            manual.Click += delegate { AddManualLine(); };
            showAll.Name = "importShowAllLines"; showAll.Text = K("review.showAll");
            showAll.AutoSize = true; showAll.UseMnemonic = false; showAll.Visible = false;
            showAll.Margin = new Padding(12, 5, 3, 3);
            top.Controls.Add(showAll);
            // A fixed height of its own; FitHow grows it to the text.
            how.Name = "importHowTo"; how.Dock = DockStyle.Top; how.AutoSize = false;
            how.UseMnemonic = false;
            how.Padding = new Padding(8, 2, 8, 4); how.Height = 22;

            grid.Dock = DockStyle.Fill;
            grid.AllowUserToAddRows = false; grid.AllowUserToDeleteRows = false; grid.AutoGenerateColumns = false;
            grid.RowHeadersVisible = false; grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect; grid.MultiSelect = false;
            // Every heading wraps as a unit.
            grid.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.True;
            grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "include", HeaderText = K("col.use") });
            // L.T and K come from two separate text sources.
            Column("no", L.T("colLineNo"), true);
            // The sheet's own brand for the line. Read-only and hidden until a line carries one.
            Column("sourceBrand", K("col.docBrand"), true);
            Column("brand", L.T("colBrand"), false);
            Column("reference", L.T("colNumber"), false);
            Column("quantity", K("col.quantity"), false); Column("description", L.T("colName"), false);
            grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "ack", HeaderText = K("col.ack") });
            Column("state", K("col.result"), true);
            // The result takes the description's place, and the acknowledgement follows it.
            grid.Columns["state"].DisplayIndex = grid.Columns["description"].DisplayIndex;
            grid.Columns["ack"].DisplayIndex = grid.Columns["state"].DisplayIndex + 1;
            // The description and the result share what the fixed columns leave.
            grid.Columns["description"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            grid.Columns["description"].FillWeight = 30;
            // The result gets most of what is left over; Description keeps its minimum.
            grid.Columns["state"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            grid.Columns["state"].FillWeight = 70;
            // Its own handle, disposed before it is replaced: handing a raw Font to
            // the template leaks one GDI handle per open in a desktop that stays up.
            using (Font metrics = new Font(Font.FontFamily, Font.SizeInPoints * Math.Max(100, ReadabilityPreference.Read()) / 100F, Font.Style))
                grid.RowTemplate.Height = (int)Math.Ceiling(metrics.GetHeight()) + 11;
            // A new font resizes the columns and the layout.
            grid.FontChanged += delegate { SizeColumns(); QueueFit(); };
            bool anyIdentified = document.Lines.Any(l => !string.IsNullOrWhiteSpace(l.ExplicitBrand) || l.BrandReviewed);
            // Both columns show together. A line with its own brand, or one already reviewed,
            // brings them into view.
            grid.Columns["sourceBrand"].Visible = grid.Columns["ack"].Visible = anyIdentified;
            // The loading flag keeps CellValueChanged and CurrentCellChanged quiet while the rows
            // are added.
            loading = true;
            foreach (ImportedPartLine line in document.Lines)
            {
                // The order of the values must match the order the columns were added in, not
                // their DisplayIndex.
                int r = grid.Rows.Add(new object[] { line.Included, line.Row, line.ExplicitBrand, line.ReviewedBrand, line.Reference, line.QuantityText, line.Description, line.BrandReviewed, "" });
                grid.Rows[r].Tag = line;
            }
            loading = false;

            evidence.Dock = DockStyle.Bottom;
            evidence.Height = 120; evidence.Multiline = true; evidence.ReadOnly = true; evidence.ScrollBars = ScrollBars.Vertical;
            message.Name = "importMessage"; message.Dock = DockStyle.Bottom; message.Height = 64; message.AutoSize = false;
            message.AutoEllipsis = true; message.UseMnemonic = false;
            message.Padding = new Padding(8);
            // At most three distinct warnings are shown, and empty ones are skipped.
            notices = String.Join("  ", document.Warnings.Select(w => ImportedPartText.Notice(w)).Where(w => w != "").Distinct().Take(3).ToArray());
            message.Text = notices;
            bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(5) };
            Button use = new Button { Name = "importUseTicked", Text = K("review.use"), AutoSize = true, MinimumSize = new Size(150, 28), UseMnemonic = false };
            Button cancel = new Button { Name = "importCancel", Text = K("review.cancel"), AutoSize = true, MinimumSize = new Size(90, 28), UseMnemonic = false, DialogResult = DialogResult.Cancel };
            bottom.Controls.Add(use); bottom.Controls.Add(cancel);
            // Everything above the note and the buttons scrolls as one body;
            // this panel is the single one that scrolls.
            body = new Panel { Name = "importBody", Dock = DockStyle.Fill };
            // The order of adding matters for docking. The last control added docks first, so the
            // top toolbar sits above the help text, the evidence and the grid.
            body.Controls.Add(grid); body.Controls.Add(evidence); body.Controls.Add(how); body.Controls.Add(top);
            Controls.Add(body); Controls.Add(message); Controls.Add(bottom);
            // Escape cancels the dialog.
            CancelButton = cancel;
            SizeColumns();
            // The zoom puts a canvas panel around the form's controls; the layout
            // must follow it.
            ControlAdded += delegate(object sender, ControlEventArgs e)
            {
                if (e.Control != null && e.Control.Name == "readabilityDialogCanvas") QueueTextSize();
            };
            use.Click += delegate { AcceptReview(); };
            mode.SelectedIndexChanged += delegate { RefreshMatches(); };
            // A brand is typed letter by letter; matching waits until typing pauses.
            brandTyped.Interval = 250;
            brandTyped.Tick += delegate { brandTyped.Stop(); RefreshMatches(); };
            single.TextChanged += delegate { brandTyped.Stop(); brandTyped.Start(); };
            grid.CellEndEdit += delegate { RefreshMatches(); };
            // The evidence follows the selected row; a current cell that moves
            // while the rows are being filled is ignored.
            grid.SelectionChanged += delegate { ShowEvidence(); };
            grid.CurrentCellChanged += delegate { if (!loading) ShowEvidence(); };
            // A checkbox cell is committed at once. Without this, ticking it would raise no
            // CellValueChanged until focus leaves the cell.
            grid.CurrentCellDirtyStateChanged += delegate { if (grid.IsCurrentCellDirty) grid.CommitEdit(DataGridViewDataErrorContexts.Commit); };
            grid.CellValueChanged += delegate { if (!loading) RefreshMatches(); };
            showAll.CheckedChanged += delegate { ApplyRowFilter(); };
            Resize += delegate { FitParts(); FitHow(); KeepOnScreen(); };
            how.SizeChanged += delegate { FitHow(); QueueFit(); };
            foreach (Control part in new Control[] { top, message, bottom })
                part.SizeChanged += delegate { QueueFit(); };
            showAll.VisibleChanged += delegate { QueueFit(); };
            // Checked every 500ms: once the source is gone the dialog closes as cancelled.
            access.Interval = 500; access.Tick += delegate
            {
                try { ImportedPartAdapter.Guard(); }
                catch (Exception) { Result = null; DialogResult = DialogResult.Cancel; Close(); }
            };
            Shown += delegate
            {
                // Only once the window is on screen.
                access.Start();
                // These run after Shown. Only then have TickRecognised and HideLinesWithoutNumber
                // been set by the caller.
                ApplyHow(); RefreshMatches();
                TickFound();
                // A list without any numbers shows every line, with a note saying why.
                if (HideLinesWithoutNumber && grid.Rows.Count > 0 &&
                    !grid.Rows.Cast<DataGridViewRow>().Any(r => TextCell(r, "reference").Trim() != ""))
                {
                    // If every reference is blank, all lines are shown. Otherwise the filter would
                    // fold away every row.
                    showAll.Checked = true;
                    if (notices == "") notices = K("note.noNumbers");
                    ShowNotices();
                }
                ApplyRowFilter();
                FitParts();
            };
            // The timers are stopped so that neither ticks against a closed form.
            FormClosed += delegate { access.Stop(); brandTyped.Stop(); };
            // The single-brand box can be edited only in Single mode.
            single.Enabled = mode.SelectedIndex == 0; ApplyHow();
        }
    }
}
