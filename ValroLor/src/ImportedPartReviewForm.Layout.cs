using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ValroLor
{
    public sealed partial class ImportedPartReviewForm : Form
    {
        static FlowLayoutPanel Pair(Control caption, Control box)
        {
            FlowLayoutPanel pair = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, Margin = Padding.Empty, Padding = Padding.Empty };
            pair.Controls.Add(caption); pair.Controls.Add(box);
            return pair;
        }

        // The primary screen's working area, less a margin, before the readability zoom.
        static internal Size Room()
        {
            Rectangle area = ScreenOverride.IsEmpty ? Screen.PrimaryScreen.WorkingArea : ScreenOverride;
            int scale = Math.Max(100, ReadabilityPreference.Read());
            // For example, a 1920-wide area at 125% gives (1920-40)*100/125 = 1504. The room is
            // never less than 400x300.
            return new Size(Math.Max(400, (area.Width - 40) * 100 / scale), Math.Max(300, (area.Height - 40) * 100 / scale));
        }

        // The parts always fit: every other part takes only what it asks for, and
        // the table -- which always can shrink -- takes the rest. The picture gets
        // the width the table does not need.
        void FitParts()
        {
            // The fitting flag refuses re-entry. Changing sizes below raises layout events that
            // would call FitParts again.
            if (fitting || top == null || bottom == null || body == null || IsDisposed) return;
            // A form that scrolls, or a canvas that does not fill it, is put right first.
            if (AutoScroll || (Canvas() != null && Canvas().Dock != DockStyle.Fill)) QueueTextSize();
            fitting = true;
            try
            {
                // Three short passes settle the layout; past that, keep the last
                // rather than freeze the form in a loop.
                for (int pass = 0; pass < 3; pass++)
                {
                    Size before = body.ClientSize;
                    int below = message.Height + bottom.Height;          // always fully in view
                    if (sourcePanel != null)
                    {
                        int width = PanelWidth();
                        if (sourcePanel.Width != width) sourcePanel.Width = width;
                    }
                    int above = top.Height + how.Height;

                    // The list keeps room for its headings and a few rows at the current zoom.
                    int least = ListLeast();
                    float letter = Math.Max(1F, evidence.Font.SizeInPoints / 9F);
                    int want = (int)Math.Round(120 * letter);
                    // Three lines at least, sized to them.
                    int min = Math.Min(want, (int)Math.Ceiling(evidence.Font.GetHeight() * 3) + 8);
                    // The evidence shrinks before the list loses its six rows. It is clamped
                    // between min and want.
                    int evidenceHeight = Math.Max(min, Math.Min(want, body.ClientSize.Height - above - least));
                    if (evidence.Height != evidenceHeight) evidence.Height = evidenceHeight;

                    int contentHeight = above + least + evidenceHeight;
                    if (contentHeight > body.ClientSize.Height && WindowState == FormWindowState.Normal)
                    {
                        // Grow the form as far as the screen allows.
                        Rectangle area = ScreenOverride.IsEmpty ? Screen.FromControl(this).WorkingArea : ScreenOverride;
                        // The target height grows with the font size but stays 40 pixels short of
                        // the working area.
                        int wanted = Math.Min(area.Height - 40, (int)(Room().Height * Math.Max(1F, Font.SizeInPoints / 9F)));
                        int height = Math.Min(wanted, contentHeight + below + (Height - ClientSize.Height));
                        if (MaximumSize.Height > 0) height = Math.Min(height, MaximumSize.Height);
                        // Only the minimum height is raised here. The form is then kept from
                        // shrinking below its content.
                        if (height > MinimumSize.Height)
                            MinimumSize = new Size(MinimumSize.Width, height);
                    }
                    // The body scrolls when its content is the taller one.
                    if (contentHeight > body.ClientSize.Height)
                    {
                        // Setting these only when they differ avoids another layout pass, which
                        // would queue one more fit.
                        if (!body.AutoScroll) body.AutoScroll = true;
                        if (body.AutoScrollMinSize.Height != contentHeight || body.AutoScrollMinSize.Width != 0)
                            body.AutoScrollMinSize = new Size(0, contentHeight);
                    }
                    else if (body.AutoScroll)
                    {
                        body.AutoScroll = false;
                        body.AutoScrollMinSize = Size.Empty;
                    }
                    if (body.ClientSize == before && top.Height + how.Height == above && message.Height + bottom.Height == below) break;
                }
            }
            finally { fitting = false; }
        }

        bool textSizeQueued;
        bool fitQueued;

        void QueueTextSize()
        {
            // The flag keeps at most one call queued. BeginInvoke needs a handle, so nothing is
            // queued before one exists.
            if (textSizeQueued || !IsHandleCreated || IsDisposed) return;
            textSizeQueued = true;
            try
            {
                BeginInvoke((MethodInvoker)delegate
                {
                    textSizeQueued = false;
                    if (!IsDisposed) AfterTextSize();
                });
            }
            catch (InvalidOperationException) { textSizeQueued = false; }
        }

        Control Canvas()
        {
            foreach (Control child in Controls) if (child is Panel && child.Name == "readabilityDialogCanvas") return child;
            return null;
        }

        internal void AfterTextSize()
        {
            Control canvas = Canvas();
            if (canvas == null) return;
            if (canvas.Dock != DockStyle.Fill || AutoScroll)
            {
                // The canvas fills the form again, without the form scrolling.
                SuspendLayout();
                try
                {
                    // The scroll position is reset before AutoScroll is turned off, so the canvas
                    // does not stay offset.
                    AutoScrollPosition = Point.Empty;
                    AutoScroll = false;
                    AutoScrollMinSize = Size.Empty;
                    canvas.Location = Point.Empty;
                    canvas.Dock = DockStyle.Fill;
                }
                finally { ResumeLayout(true); }
            }
            FitParts();
            KeepOnScreen();
        }

        protected override void OnFontChanged(EventArgs e)
        {
            base.OnFontChanged(e);
            QueueTextSize();
        }

        // What the headings and six rows of the grid need at the current zoom.
        internal int ListLeast()
        {
            // This is the headings, six rows, a horizontal scrollbar and 4 pixels of border.
            return grid.ColumnHeadersHeight + 6 * grid.RowTemplate.Height + SystemInformation.HorizontalScrollBarHeight + 4;
        }

        void QueueFit()
        {
            if (fitQueued || !IsHandleCreated || IsDisposed) return;
            fitQueued = true;
            try
            {
                // Behind other messages, so a size that is changing settles first.
                BeginInvoke((MethodInvoker)delegate { fitQueued = false; if (!IsDisposed) FitParts(); });
            }
            catch (InvalidOperationException) { fitQueued = false; }
        }

        protected override void OnLayout(LayoutEventArgs levent)
        {
            base.OnLayout(levent);
            // Anything that moves a part while the table still has its old height
            // must not wait for FitParts's re-entrancy guard to refuse.
            QueueFit();
        }

        void KeepOnScreen()
        {
            // A form parked far off screen, below -2000, is left where it is. So are maximised and
            // minimised forms.
            if (!Visible || WindowState != FormWindowState.Normal || Left <= -2000 || Top <= -2000) return;
            Rectangle area = Screen.FromControl(this).WorkingArea;
            Rectangle inside = Inside(Bounds, area);
            if (inside.Location != Location) Location = inside.Location;
        }

        internal static Rectangle Inside(Rectangle bounds, Rectangle area)
        {
            // A form wider than the area lines up with the area's left edge. One taller than the
            // area lines up with its top.
            int left = Math.Max(area.Left, Math.Min(bounds.Left, area.Right - bounds.Width));
            int top2 = Math.Max(area.Top, Math.Min(bounds.Top, area.Bottom - bounds.Height));
            return new Rectangle(left, top2, bounds.Width, bounds.Height);
        }

        void ApplyHow()
        {
            how.Text = K(sourcePanel != null ? "review.howPicture" : "review.how") + (requireQuantities ? K("review.howQty") : "");
            // Resetting the cached width forces FitHow to measure the new text.
            howWidth = -1;
            FitHow();
        }

        // A line that is wider than the dialog is cut off on the right, because a
        // Label draws past its own edge rather than wrapping. So the label is
        // allowed exactly as many rows as the sentence needs.
        int howWidth = -1;
        void FitHow()
        {
            int width = how.Width;
            // Nothing is measured when the width is unchanged or below 40 pixels.
            if (width <= 40 || width == howWidth) return;
            howWidth = width;
            Size text = TextRenderer.MeasureText(how.Text ?? "", how.Font, new Size(width - how.Padding.Horizontal, 0), TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak);
            int measured = text.Height + how.Padding.Vertical;
            // The taller of the two measurements is used, plus 2 pixels. The label is never
            // shorter than 22.
            int wanted = Math.Max(22, Math.Max(measured, how.GetPreferredSize(new Size(width, 0)).Height) + 2);
            if (how.Height != wanted) how.Height = wanted;
        }

        // The warnings from reading the file, shown in the note.
        string notices = "";

        // Puts the warnings back in the note, in the ordinary colour.
        void ShowNotices()
        {
            message.ForeColor = SystemColors.ControlText;
            message.Text = notices;
        }

        // A line whose reference was found exactly is ticked for use, when asked
        // for. Called from Shown, after the widgets are settled.
        void TickFound()
        {
            if (!TickRecognised) return;
            bool ticked = false;
            // The loading flag keeps CellValueChanged from matching again for every row that gets
            // ticked. One refresh follows at the end.
            loading = true;
            try
            {
                // Leave the Use cell first, so an open edit there does not swallow the new value.
                if (grid.CurrentCell != null && grid.CurrentCell.OwningColumn.Name == "include")
                {
                    try { grid.CurrentCell = grid.CurrentCell.OwningRow.Cells["reference"]; } catch (InvalidOperationException) { }
                }
                foreach (DataGridViewRow row in grid.Rows)
                {
                    ImportedPartLine line = (ImportedPartLine)row.Tag;
                    // Only unticked lines with an exact match are ticked. Lines the person left
                    // unticked, and weaker matches, stay as they are.
                    if (!line.Included && line.Resolution != null && line.Resolution.State == "exact")
                    { row.Cells["include"].Value = true; ticked = true; }
                }
            }
            finally { loading = false; }
            if (ticked) RefreshMatches();
        }

        // True for a line typed here -- the only line a blank number excuses.
        static bool Manual(ImportedPartLine l) { return (l.SourceLineId ?? "").StartsWith("manual-", StringComparison.Ordinal); }

        // A line without a number, not used, not typed here and not a multi-reference
        // note can be folded away.
        bool Foldable(DataGridViewRow row)
        {
            ImportedPartLine l = (ImportedPartLine)row.Tag;
            // The note text is compared exactly, with case, in ordinal order.
            return TextCell(row, "reference").Trim() == "" && !Convert.ToBoolean(row.Cells["include"].Value) && !Manual(l)
                && (l.Note ?? "").IndexOf("Multiple references", StringComparison.Ordinal) < 0;
        }

        void ApplyRowFilter()
        {
            bool hide = HideLinesWithoutNumber && !showAll.Checked, any = false;
            foreach (DataGridViewRow row in grid.Rows)
            {
                bool strays = Foldable(row); if (strays) any = true;
                strays = strays && hide;
                if (row.Visible != strays) continue;
                // The current cell is cleared before its row is hidden, because the grid refuses
                // to hide the current row.
                if (strays && grid.CurrentRow == row) grid.CurrentCell = null;
                row.Visible = !strays;
            }
            showAll.Visible = HideLinesWithoutNumber && any;
            // When nothing is selected, the first visible row gets focus on its reference cell.
            if (grid.CurrentCell == null && grid.Rows.Cast<DataGridViewRow>().FirstOrDefault(r => r.Visible) is DataGridViewRow first) grid.CurrentCell = first.Cells["reference"];
            ShowEvidence();
        }

        void AddManualLine()
        {
            try
            {
                ImportedPartAdapter.Guard();
                // Lines are capped at 20000. The message goes to the note rather than growing the
                // list.
                if (document.Lines.Count >= 20000) throw new InvalidOperationException(K("err.rows"));
                // Sync runs first, so the edits in the grid reach the lines before the new row
                // number is worked out.
                grid.EndEdit(); Sync();
                CompanySourcePage page = sourcePages == null ? null : sourcePages.SelectedItem as CompanySourcePage;
                ImportedPartLine manual = new ImportedPartLine
                {
                    SourceLineId = "manual-" + Guid.NewGuid().ToString("N"),
                    Page = page == null ? -1 : page.Number,
                    Row = document.Lines.Count == 0 ? 1 : document.Lines.Max(x => x.Row) + 1,
                    Included = true, OriginalText = K("ev.manual")
                };
                loading = true;
                document.Lines.Add(manual);
                int i = grid.Rows.Add(new object[] { true, manual.Row, "", "", "", "", "", false, "" });
                grid.Rows[i].Tag = manual; grid.CurrentCell = grid.Rows[i].Cells["reference"];
                // The flag is cleared before the refresh. RefreshMatches returns at once while
                // loading is true.
                loading = false; RefreshMatches(); grid.BeginEdit(true);
            }
            catch (Exception e) { loading = false; message.Text = e.Message; }
        }

        static string TextCell(DataGridViewRow row, string key) { return Convert.ToString(row.Cells[key].Value) ?? ""; }

        void Sync()
        {
            document.BrandMode = mode.SelectedIndex == 0 ? ImportedBrandMode.Single : ImportedBrandMode.Mixed;
            document.SingleBrand = single.Text.Trim();
            foreach (DataGridViewRow row in grid.Rows)
            {
                ImportedPartLine line = (ImportedPartLine)row.Tag;
                line.Included = Convert.ToBoolean(row.Cells["include"].Value);
                line.ReviewedBrand = TextCell(row, "brand").Trim();
                line.Reference = TextCell(row, "reference").Trim();
                line.Description = TextCell(row, "description");
                line.QuantityText = TextCell(row, "quantity").Trim();
                line.BrandReviewed = Convert.ToBoolean(row.Cells["ack"].Value);
                decimal q;
                // An unreadable quantity leaves RequestedQuantity null, but the typed text is kept
                // for the message.
                line.RequestedQuantity = ImportedPartAdapter.TryQuantity(line.QuantityText, out q) ? (decimal?)q : null;
            }
        }

        // A quantity is missing when none could be read and one is required, or when
        // something was typed that is not a quantity.
        bool QuantityMissing(ImportedPartLine l) { return l.RequestedQuantity == null && (requireQuantities || !string.IsNullOrWhiteSpace(l.QuantityText)); }

        // The last column, in plain words: a check against the catalogs, or what is still to fill.
        string ResultText(ImportedPartLine l)
        {
            ImportedPartResolution r = l.Resolution;
            string number = (l.Reference ?? "").Trim();
            if (!l.Included && number == "") return K("res.unused");
            // A missing quantity on a used line is reported before any catalogue result.
            if (l.Included && QuantityMissing(l)) return K("res.quantity");
            if (r == null) return "";
            if (r.State == "exact") return F("res.found", r.Brand, r.DisplayNumber);
            if (r.State == "ambiguous") return r.Reason == "limit" ? K("res.limit") : K("res.several");
            if (r.State == "conflict") return r.Reason == "single" ? K("res.single") : r.Reason == "brand" ? K("res.brand") : K("res.differs");
            // Any state other than those above falls here. A blank number, or a reason of
            // "reference", asks for a number.
            return K(number == "" || r.Reason == "reference" ? "res.number" : "res.none");
        }

        bool loading; bool requireQuantities; bool errorShown;
        Panel sourcePanel;
        PictureBox sourcePreview;
        ComboBox sourcePages;
        FlowLayoutPanel top, bottom;
        bool fitting;
        Panel body;
        readonly Dictionary<ImportedPartLine, string> matchedWith = new Dictionary<ImportedPartLine, string>();
        void RefreshMatches()
        {
            // This also stops the refresh from running again from the cell events it raises
            // itself.
            if (loading) return;
            loading = true;
            try
            {
                ImportedPartAdapter.Guard();
                brandTyped.Stop();
                Sync(); single.Enabled = document.BrandMode == ImportedBrandMode.Single;
                bool needsAck = false;
                foreach (DataGridViewRow row in grid.Rows)
                {
                    ImportedPartLine line = (ImportedPartLine)row.Tag;
                    Match(line);
                    string text = ResultText(line);
                    // Written only when it changes.
                    DataGridViewCell cell = row.Cells["state"];
                    // The cell is written only when the value changes, so the write does not raise
                    // CellValueChanged for nothing.
                    if (!object.Equals(cell.Value, text)) { cell.Value = text; cell.ToolTipText = text; }
                    // Match always sets Resolution, so reading State here cannot meet a null
                    // value.
                    Color want = !line.Included ? Color.Gainsboro : line.Resolution.State == "exact" && !QuantityMissing(line) ? Color.Honeydew : Color.LemonChiffon;
                    if (row.DefaultCellStyle.BackColor != want) row.DefaultCellStyle.BackColor = want;
                    if (line.BrandReviewed || line.Resolution.Reason == "differs") needsAck = true;
                }
                // The result column follows its texts; a line that needs acknowledging
                // brings the acknowledgement columns into view.
                FitResult();
                if (needsAck && !grid.Columns["ack"].Visible) grid.Columns["sourceBrand"].Visible = grid.Columns["ack"].Visible = true;
                // A shown refusal is cleared on the next refresh, and the warnings come back.
                if (errorShown) { errorShown = false; ShowNotices(); }
                ShowEvidence();
            }
            catch (Exception e) { message.Text = e.Message; }
            finally { loading = false; }
        }

        ImportedPartResolution Match(ImportedPartLine l)
        {
            // Every input that can change the result is part of the key. A line is resolved again
            // only when one of them changes.
            string key = ((int)document.BrandMode).ToString(System.Globalization.CultureInfo.InvariantCulture) + "\n" + document.SingleBrand + "\n" + l.ExplicitBrand + "\n" + l.ReviewedBrand + "\n" + l.Reference + "\n" + (l.BrandReviewed ? "1" : "0");
            string was;
            if (l.Resolution != null && matchedWith.TryGetValue(l, out was) && was == key) return l.Resolution;
            // The entry is removed before the call, so an exception from Resolve leaves no stale
            // key.
            matchedWith.Remove(l); l.Resolution = resolver.Resolve(l, document.BrandMode, document.SingleBrand, false); matchedWith[l] = key; return l.Resolution;
        }

        static string DocumentBrand(ImportedPartLine l)
        {
            if (string.IsNullOrWhiteSpace(l.ExplicitBrand)) return "";
            // CanonicalBrand is called only to check the brand. A brand it rejects counts as no
            // brand.
            try { BrandCatalogRules.CanonicalBrand(l.ExplicitBrand); return l.ExplicitBrand; }
            catch (ArgumentException) { return ""; }
        }

        // Where the part came from, for whoever is checking it.
        void ShowEvidence()
        {
            DataGridViewRow row = grid.SelectedRows.Count > 0 ? grid.SelectedRows[0] : grid.CurrentRow;
            if (row == null) { evidence.Text = ""; return; }
            ImportedPartLine l = row.Tag as ImportedPartLine; if (l == null) return;
            if (sourcePages != null)
            {
                // Selecting the row also switches the preview to that row's page, when the page is
                // listed.
                CompanySourcePage shown = sourcePages.Items.Cast<CompanySourcePage>().FirstOrDefault(p => p.Number == l.Page);
                if (shown != null) sourcePages.SelectedItem = shown;
            }
            List<string> lines = new List<string>();
            string from = document.SourceFileName ?? "";
            if (!String.IsNullOrEmpty(l.Sheet)) from += (from == "" ? "" : " · ") + F("ev.sheet", l.Sheet);
            if (l.Page >= 0) from += (from == "" ? "" : " · ") + F("ev.page", l.Page + 1);
            from += (from == "" ? "" : " · ") + F("ev.line", l.Row);
            lines.Add(from);
            if (!string.IsNullOrWhiteSpace(l.OriginalText))
                lines.Add(Manual(l) ? l.OriginalText : K("ev.read") + " " + l.OriginalText.Replace("\t", "   "));
            string money = ((l.SourcePriceText ?? "") + " " + (l.SourceCurrency ?? "")).Trim();
            if (money != "") lines.Add(F("ev.price", money));
            string note = ImportedPartText.LineNote(l.Note);
            if (note != "") lines.Add(note);
            if (l.Resolution != null)
            {
                lines.AddRange(l.Resolution.Warnings);
                lines.AddRange(l.Resolution.Candidates.Select(p => p.Brand + " " + p.DisplayNumber + " — " + p.Name));
            }
            evidence.Text = String.Join("\r\n", lines.ToArray());
        }

        // A problem the person can fix: show it, focus the offending row/cell and
        // stay open.
        void Refuse(DataGridViewRow row, string cell, string text)
        {
            errorShown = true;
            message.ForeColor = Color.Firebrick;
            message.Text = text;
            if (row != null)
            {
                try
                {
                    // A hidden line comes back, and the cell is focused.
                    if (!row.Visible) row.Visible = true;
                    if (cell == "ack" && !grid.Columns["ack"].Visible) grid.Columns["sourceBrand"].Visible = grid.Columns["ack"].Visible = true;
                    DataGridViewCell target = row.Cells[cell];
                    if (!target.Visible) target = row.Cells["reference"];
                    grid.CurrentCell = target;
                }
                // Moving the current cell can be refused; a refused import must
                // never crash the dialog.
                catch (InvalidOperationException) { }
                catch (ArgumentException) { }
            }
            else if (cell == "single" && single.Enabled) { single.Focus(); single.SelectAll(); }
            // And bring it into view when the body scrolls.
            if (body != null && body.AutoScroll)
                try { body.ScrollControlIntoView(row == null ? (cell == "single" ? (Control)single : grid) : grid); }
                catch (ArgumentException) { }
            // The message box comes after the focus move, so the offending cell is current when
            // the box closes.
            Quiet.Box(this, text, Text, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
        }

        static string QuantityRefusal(ImportedPartLine l)
        {
            string typed = (l.QuantityText ?? "").Trim();
            if (typed == "") return F("err.quantity", l.Row, l.Reference);
            // The typed text is cut to 30 characters with an ellipsis, which keeps the message
            // short.
            return F("err.quantityBad", l.Row, l.Reference, typed.Length > 30 ? typed.Substring(0, 30) + "…" : typed);
        }

        void RefuseBrand(DataGridViewRow row, ImportedPartLine l)
        {
            if (document.BrandMode == ImportedBrandMode.Single) Refuse(null, "single", K("err.singleBrand"));
            else Refuse(row, "brand", F("err.brand", l.Row, l.Reference));
        }

        void AcceptReview()
        {
            try
            {
                ImportedPartAdapter.Guard();
                // Commit the open edit without the handlers reacting, then restore
                // the caller's own flag.
                { bool saving = loading; loading = true; try { grid.EndEdit(); } finally { loading = saving; } }
                RefreshMatches();
                var included = grid.Rows.Cast<DataGridViewRow>().Where(r => ((ImportedPartLine)r.Tag).Included).ToList();
                // At least one used line is needed before anything is accepted.
                if (included.Count == 0) { Refuse(null, "", K("err.none")); return; }
                // Commit to nothing until every value has been accepted.
                string[] brands = new string[included.Count];
                for (int n = 0; n < included.Count; n++)
                {
                DataGridViewRow row = included[n];
                ImportedPartLine l = (ImportedPartLine)row.Tag; var m = Match(l);
                    // A used line needs a number.
                    if (string.IsNullOrWhiteSpace(l.Reference)) { Refuse(row, "reference", F("err.number", l.Row, L.T("colNumber"))); return; }
                    try { ImportedPartAdapter.ValidateReference(l.Reference); }
                    catch (ArgumentException) { Refuse(row, "reference", F("err.numberBad", l.Row)); return; }
                    if (QuantityMissing(l)) { Refuse(row, "quantity", QuantityRefusal(l)); return; }
                    if (m.State == "conflict")
                    {
                        if (m.Reason == "single") Refuse(null, "single", K("err.single"));
                        else if (m.Reason == "brand") RefuseBrand(row, l);
                        else Refuse(row, "ack", F("err.differs", l.Row, l.Reference));
                        return;
                    }
                    if (m.State == "ambiguous") { Refuse(row, "brand", F(m.Reason == "limit" ? "err.limit" : "err.several", l.Row, l.Reference)); return; }
                    // In Mixed mode the reviewed brand wins. Otherwise the sheet's brand is used,
                    // but only if it is a known brand. An exact match overrides both.
                    string brand = document.BrandMode == ImportedBrandMode.Single ? document.SingleBrand : (l.ReviewedBrand != "" ? l.ReviewedBrand : DocumentBrand(l));
                    if (m.State == "exact") brand = m.Brand;
                    if (string.IsNullOrWhiteSpace(brand))
                    {
                        if (requireQuantities) { Refuse(row, "brand", F("err.noBrand", l.Row, l.Reference)); return; }
                        // A blank brand is allowed only when quantities are not required. It is
                        // stored as an empty string.
                        brands[n] = ""; continue; }
                    try { brands[n] = BrandCatalogRules.CanonicalBrand(brand); }
                    catch (ArgumentException) { RefuseBrand(row, l); return; }
                }
                // Only now, with every value accepted, is anything written back.
                for (int n = 0; n < included.Count; n++)
                {
                    ImportedPartLine l = (ImportedPartLine)included[n].Tag;
                    // The brand is written only after every line has passed. A refusal partway
                    // leaves all lines unchanged.
                    l.ReviewedBrand = brands[n];
                    l.QuantityReviewed = l.RequestedQuantity != null;
                    l.BrandReviewed = true;
                }
                // The guard is checked again just before the result is handed over.
                ImportedPartAdapter.Guard();
                Result = document; DialogResult = DialogResult.OK; Close();
            }
            catch (Exception e) { errorShown = true; message.ForeColor = Color.Firebrick; message.Text = e.Message; }
        }

        protected override void Dispose(bool disposing)
        {
            // The preview's last image belongs to this form, so it is disposed here.
            if (disposing) { access.Dispose(); brandTyped.Dispose(); if (sourcePreview != null && sourcePreview.Image != null) { sourcePreview.Image.Dispose(); sourcePreview.Image = null; } }
            base.Dispose(disposing);
        }
    }
}
