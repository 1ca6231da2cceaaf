/*
 * Lays out and captions the main window's tab contents: the report tile row, the inventory
 * window's top band, editor fields and list columns, the reports toolbar and the sales rows, and
 * it also starts an incoming order import. Sizes come from TextRenderer measurements of the
 * current texts, scaled through AppearancePixels or ReadabilityScale, so longer translations or
 * larger fonts push neighbors along. FitTiles, LayoutInvTop and LayoutInvColumns each raise a flag
 * around their work and return early if called again while it is raised. ApplyImsLanguage rewrites
 * the captions first and then reruns the layouts, because the widths depend on the texts. The
 * inventory sort column and direction live in fields that InvSortBy sets and InvSorted and
 * InvSortArrows read.
 */
using System; using System.IO; using System.Collections; using System.Collections.Generic; using System.Data; using System.Diagnostics; using System.Drawing; using System.Drawing.Imaging; using System.Linq; using System.Runtime.InteropServices; using System.Security.Permissions; using System.Text; using System.Text.RegularExpressions; using System.Threading; using System.Windows.Forms;
using System.Xml; using System.Runtime.Serialization; using Microsoft.Web.WebView2.Core; using Microsoft.Web.WebView2.WinForms;

namespace ValroLor {
 public partial class MainForm : Form {
        /// <summary>
        /// Gives every tile label one common width and makes the tile row exactly as tall as the
        /// rows of tiles it needs. Example: client 600, pitch 6, 7 tiles, widest text 90: cell
        /// starts at 90, cols = 600/96 = 6, rows = 2, cols rebalances to 4, and cell widens to
        /// min(200, 150-6) = 144, giving 4 tiles above and 3 below.
        /// </summary>
        void FitTiles() {
            // Returns before the tiles exist, or when a nested call arrives while this one is
            // still resizing the row.
            if (rTileRow == null || rTiles[0] == null || rFittingTiles) return;
            int client = rTileRow.ClientSize.Width - rTileRow.Padding.Horizontal;
            if (client < 60) return;            // first layout pass, real width not assigned yet
            rFittingTiles = true;
            try {
                int pitch = rTiles[0].Margin.Horizontal;
                // The widest tile text plus 8 px is the width every tile needs so that no caption
                // is clipped.
                int want = rTiles.Max(t => TextRenderer.MeasureText(t.Text ?? "", t.Font).Width + 8);
                // The cell width is at least the widest text and at most one row's width less the
                // pitch. When there is room it takes an even share of the row, capped at 200.
                int cell = Math.Max(1, Math.Min(client - pitch, Math.Max(want,
                                    Math.Min(200, client / rTiles.Length - pitch))));
                // This counts how many cells fit in one row, at least 1 and never more than there
                // are tiles.
                int cols = Math.Max(1, Math.Min(rTiles.Length, client / (cell + pitch)));
                int rows = (rTiles.Length + cols - 1) / cols;       // keep rows full (leftovers in last row)
                // Recomputing the column count from the row count spreads the tiles evenly over
                // the rows. For example, 7 tiles at 6 columns need 2 rows, and 2 rows only need 4
                // columns.
                cols = (rTiles.Length + rows - 1) / rows;
                // After rebalancing there are fewer columns, so each cell grows into its share of
                // the row, still capped at 200 and never narrower than before.
                cell = Math.Max(cell, Math.Min(200, client / cols - pitch));
                foreach (Label t in rTiles) if (t.Width != cell) t.Width = cell;
                // The height covers each row's tile height plus vertical margin, plus the row's
                // top padding only.
                int want2 = rows * (rTiles[0].Height + rTiles[0].Margin.Vertical) + rTileRow.Padding.Top;
                if (rTileRow.Height != want2) rTileRow.Height = want2;   // one tile height per row of tiles
            } finally { rFittingTiles = false; }
        }

        /// <summary>
        /// Reports have a single refresh path, the business analytics refresh.
        /// </summary>
        void RefreshReports() {
            RefreshBusinessAnalytics();
        }

        // ---- Inventory window: layout & maintenance ----
        // Width of a control's text at its own font.
        static int TextWidth(Control c) { return TextRenderer.MeasureText(c.Text ?? "", c.Font).Width; }

        // The filter radios are chained left-to-right with a fixed gap, sized to their (translated) texts.
        // The summary then goes on the first line, beside the mode buttons, or below them, whichever fits.
        void LayoutInvTop() {
            // The radios start 14 px right of the search box, and each following radio starts 14
            // px after the previous one's right edge.
            int nextLeft = invSearch.Right + 14;
            foreach (RadioButton r in new RadioButton[] { invAll, invReorder, invOut }) {
                r.Width = r.PreferredSize.Width + 2;        // RadioButton reports its text width without the glyph gap
                r.Left = nextLeft;
                nextLeft = r.Right + 14;
            }
            Control host = invSummary.Parent;
            if (host == null || invTopFitting) {
                // Detached (still under construction) or re-entered: just keep the summary to the right of the filters.
                invSummary.Left = nextLeft + 6;
                return;
            }
            // The flag stays raised while host.Height changes below, so a layout pass triggered by
            // that change takes the short path above.
            invTopFitting = true;
            try {
                string text = invSummary.Text ?? "";
                int margin = AppearancePixels(6);
                int left = nextLeft + 6;
                // This is the room the summary has on the first line to the right of the filters.
                // The single-line case uses it as the summary's width.
                int controlsRight = host.ClientSize.Width - left - margin;
                // Bottom of the lowest mode button (or of the filters when there are none).
                int topBottom = new[] { invAddB, invReceiveB, invEditB, invHistoryB, invImportB, invCopyB }
                    .Where(b => b != null).Select(b => b.Bottom).DefaultIfEmpty(invAll.Bottom).Max();
                // This is the summary's unwrapped width, plus 4 px of slack.
                int oneLine = TextRenderer.MeasureText(text, invSummary.Font, Size.Empty,
                    TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine).Width + 4;
                // Measuring "Ag" gives one line's height, including ascenders and descenders.
                int lineHeight = TextRenderer.MeasureText("Ag", invSummary.Font, Size.Empty,
                    TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine).Height;
                // In the first two cases the band is this tall: at least 64 scaled px, or 3 px
                // below the lowest mode button.
                int basey = Math.Max(AppearancePixels(64), topBottom + AppearancePixels(3));
                // For the beside-the-buttons case, the summary starts a margin past the rightmost
                // mode button, but never left of where the filters end.
                int firstRight = Math.Max(left, new[] { invAddB, invReceiveB, invEditB, invHistoryB,
                    invImportB, invCopyB }.Where(b => b != null).Select(b => b.Right).DefaultIfEmpty(0).Max() + margin);
                int avail = host.ClientSize.Width - firstRight - margin;
                int baseLine = AppearancePixels(10);
                // This is the height the wrapped summary may use from its top at baseLine down to
                // 2 px above the band's bottom. It is also passed as the summary's height in that
                // case.
                int baseBottom = basey - baseLine - AppearancePixels(2);
                // If the space beside the buttons is narrower than ReadableFairDetails, the size
                // is set to int.MaxValue so that the beside case fails and the text flows below
                // instead.
                Size wrapped = avail < AppearancePixels(ReadableFairDetails) ? new Size(int.MaxValue, int.MaxValue) :
                    TextRenderer.MeasureText(text, invSummary.Font, new Size(avail, int.MaxValue),
                        TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak);
                // An empty summary always takes this single-line branch.
                if (oneLine <= controlsRight || text.Length == 0) {
                    invSummary.SetBounds(left, baseLine,
                        Math.Max(ReadableFairDetails, controlsRight), Math.Max(AppearancePixels(23), lineHeight + 2));
                    if (host.Height != basey) host.Height = basey;
                }
                else if (wrapped.Width <= avail && wrapped.Height + 2 <= baseBottom) {
                    // Summary wraps beside the mode buttons.
                    invSummary.SetBounds(firstRight, baseLine, avail, baseBottom);
                    if (host.Height != basey) host.Height = basey;
                }
                else {
                    // Large text scaling: the summary flows below the mode buttons and the band grows to hold it.
                    int width = Math.Max(AppearancePixels(ReadableFairDetails), host.ClientSize.Width - invSearch.Left - margin);
                    int textHeight = TextRenderer.MeasureText(text, invSummary.Font, new Size(width, int.MaxValue),
                        TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak).Height + 2;
                    invSummary.SetBounds(invSearch.Left, topBottom + AppearancePixels(4), width,
                        Math.Max(textHeight, lineHeight + 2));
                    // The band grows to end 5 scaled px below the summary.
                    int needed = invSummary.Bottom + AppearancePixels(5);
                    if (host.Height != needed) host.Height = needed;
                }
            }
            finally { invTopFitting = false; }
        }

        // Save/Cancel sit at their scaled positions, moved left as far as needed to keep Cancel inside the
        // client area, but never over the sale price field.  Returns whether anything moved.
        bool PlaceInvButtons() {
            if (invForm == null || fSave == null || fCancel == null || lCat == null || fSalePrice == null) return false;
            float scale = ReadabilityScale;
            // The design positions 700 and 804 are scaled by the readability factor, which keeps
            // the two buttons in proportion to the scaled fields.
            int right1 = (int)Math.Round(700f * scale);   // Save
            int right2 = (int)Math.Round(804f * scale);   // Cancel
            // This is how far Cancel's right edge passes the client width less lCat.Left, so the
            // right margin matches the caption column's left margin. Example at scale 1: Cancel
            // width 90, client 880, lCat.Left 12 gives inset = 804 + 90 - 868 = 26.
            int inset = right2 + fCancel.Width - (invForm.ClientSize.Width - lCat.Left);
            // The shift is never negative and never brings Save within 4 px of the sale price
            // field. Continuing the example with fSalePrice.Right 650: the limit is 46, so adjust
            // is 26, which puts Save at 674 and Cancel at 778.
            int adjust = Math.Max(0, Math.Min(inset, right1 - fSalePrice.Right - AppearancePixels(4)));
            // Returns false without assigning anything when both buttons are already in place, so
            // the result reports whether a move happened.
            if (fSave.Left == right1 - adjust && fCancel.Left == right2 - adjust) return false;
            fSave.Left  = right1 - adjust;
            fCancel.Left = right2 - adjust;
            return true;
        }

        void LayoutInvQuantityRow() {
            // Nothing is laid out until the editor exists and a mode key has been set.
            if (invForm == null || invModeKey == "" || lQtyHint == null) return;
            // The buttons are placed first because the add-mode note width below is measured up to
            // fSave.Left.
            PlaceInvButtons();
            // The left-column captions share the category caption's left edge and width.
            foreach (Label l in new[] { lCat, lQty, lCost, lSupplier, lDocRef, lNote, lReason }) {
                l.Left = lCat.Left;
                l.Width = fCat.Left - lCat.Left;
            }
            fQty.Left = fCat.Left;
            if (invModeKey == "history") {
                // The history list spans the client width with equal margins on both sides, and is
                // never narrower than 200.
                fHist.Width = Math.Max(200, invForm.ClientSize.Width - 2 * fHist.Left);
            }
            int gap = AppearancePixels(4);
            // This is the Cost caption's text width plus one gap. It is what the caption needs
            // before any shrinking.
            int costWidth = TextWidth(lCost) + gap;
            if (invModeKey == "add") {
                // The category list and its hint fill the space between the category search and the sale price row.
                int salesTop = fCat.Bottom + AppearancePixels(1);
                int salesBottom = Math.Max(salesTop + AppearancePixels(30),
                    fSalePrice.Top - AppearancePixels(8));
                foreach (Control pane in new Control[] { fCatList, fCatHint }) {
                    // Bounds are reset only when they differ, which avoids needless relayout of
                    // the two panes.
                    if (pane.Top != salesTop || pane.Bottom != salesBottom) {
                        pane.SetBounds(pane.Left, salesTop, pane.Width, salesBottom - salesTop);
                    }
                }
                // Quantity, the Cost caption and Cost share the row up to the category list's right edge.  When it is
                // too narrow, Quantity shrinks (down to 50), then Cost (down to 60), then the Cost caption.
                int room = fCatList.Right - fQty.Left;
                int qtyWidth = AppearancePixels(90);
                int costFieldWidth = AppearancePixels(80);
                // Example at scale 1 with costWidth 40 and room 120: overflow is 218 - 120 = 98.
                // Quantity drops 40 to 50, Cost drops 20 to 60, and the remaining 38 cuts the
                // caption from 40 to 2.
                int overflow = qtyWidth + costFieldWidth + costWidth + 2 * gap - room;
                if (overflow > 0) {
                    int qtyShift = Math.Min(overflow, qtyWidth - AppearancePixels(50));
                    qtyWidth -= qtyShift;
                    overflow -= qtyShift;
                }
                if (overflow > 0) {
                    int costShift = Math.Min(overflow, costFieldWidth - AppearancePixels(60));
                    costFieldWidth -= costShift;
                    overflow -= costShift;
                }
                // Quantity and Cost share the sale price row.
                lQty.Top = lCost.Top = lSalePrice.Top;
                fQty.Top = fCost.Top = fSalePrice.Top;
                fQty.Width = qtyWidth;
                fCost.Width = costFieldWidth;
                // Cost is right-aligned to the category list's right edge. Its caption sits one
                // gap to its left.
                fCost.Left = fCatList.Right - costFieldWidth;
                lCost.Width = Math.Max(1, costWidth - Math.Max(0, overflow));
                lCost.Left = fCost.Left - gap - lCost.Width;
            }
            else {
                // In modes other than add, Quantity and Cost move back to the category and brand
                // rows.
                lQty.Top = lCat.Top;   fQty.Top = fCat.Top;
                lCost.Top = lBrand.Top; fCost.Top = fBrand.Top;
                // Quantity sits on the category row and Cost on the brand row; Edit keeps a narrower Quantity.
                // The previous-quantity caption follows Quantity up to the number column.
                fCost.Width = AppearancePixels(100);
                fQty.Width = AppearancePixels(invModeKey == "edit" ? 84 : 100);
                // The Cost caption is at least as wide as the Quantity caption, so Cost lines up
                // under Quantity unless its caption is longer.
                lCost.Width = Math.Max(lQty.Width, costWidth);
                fCost.Left = Math.Max(fQty.Left, lCost.Right);
                // The previous-quantity caption starts 6 px right of Quantity and ends one gap
                // before the number column's caption, at least 40 px wide. Its height spans from
                // the caption's top to Quantity's bottom.
                lQtyWas.SetBounds(fQty.Right + AppearancePixels(6), lQty.Top,
                    Math.Max(AppearancePixels(40), lNumber.Left - gap - fQty.Right - AppearancePixels(6)), Math.Max(1,
                    fQty.Bottom - lQty.Top));
            }
            {
                int newNoteRow = fSalePrice.Top - fLocation.Top;   // distance between the location and sale price rows
                if (invModeKey == "add") {
                    // In add mode the note goes one row below the sale price. Its width stays
                    // between 60 scaled px and ReadableFairResults, and it stops one gap short of
                    // Save.
                    lNote.SetBounds(lSalePrice.Left, lSalePrice.Top + newNoteRow, lSalePrice.Width, lNote.Height);
                    fNote.SetBounds(fSalePrice.Left, fSalePrice.Top + newNoteRow,
                        Math.Max(AppearancePixels(60), Math.Min(AppearancePixels(ReadableFairResults),
                        fSave.Left - gap - fSalePrice.Left)), fNote.Height);
                }
                else {
                    lNote.Top = lSalePrice.Top;     // Note shares the sale price row
                    // Outside add mode the note takes the field column at the category field's
                    // width.
                    fNote.SetBounds(fCat.Left, fSalePrice.Top, fCat.Width, fNote.Height);
                    if (invModeKey == "edit") {
                        // The note fills the remaining client height, never below a one-line input;
                        // the delete command sits below the sale price.
                        fNote.Height = Math.Max(fSalePrice.Height,
                            invForm.ClientSize.Height - fNote.Top - AppearancePixels(6));
                        // The delete command is positioned only when it has been created.
                        if (inventoryDeleteItem != null) {
                            inventoryDeleteItem.Location = new Point(lSalePrice.Left,
                                Math.Max(fSalePrice.Bottom, lSalePrice.Bottom) + AppearancePixels(2));
                        }
                    }
                }
            }
        }
        // A multi-line note takes up to 1000 characters; a single-line note keeps the 32767 default.
        const int StockNoteMaximum = 1000;
        /// <summary>
        /// The line-mode properties are touched only when the mode actually changes. MaxLength is
        /// set on every call.
        /// </summary>
        void InvNoteLines(bool several) {
            if (fNote.Multiline != several) {
                fNote.Multiline = several;
                fNote.WordWrap = true;
                fNote.ScrollBars = several ? ScrollBars.Vertical : ScrollBars.None;
                // When the note is single-line, AcceptsReturn is false, so Enter still reaches the
                // form's default button.
                fNote.AcceptsReturn = several;      // single-line Enter keeps default-button (Save) behavior
            }
            fNote.MaxLength = several ? StockNoteMaximum : 32767;
        }

        // Let header and row texts (the first ContactListLimit rows) decide column widths; Notes takes what
        // is left.  When space is short, Name gives way first, then Notes, then Location, Brand and Number.
        void LayoutInvColumns() {
            // Skips until the list has a handle and its 10 columns. It also skips while
            // invColumnsUser is set or a fit is already running.
            if (invList == null || invList.IsDisposed || !invList.IsHandleCreated || invList.Columns.Count != 10 ||
                invColumnsUser || invColumnsFitting) return;
            invColumnsFitting = true;
            try {
                var font = invList.Font;
                int[] width = new int[10], minimum = new int[10];
                // Each header's text width plus 12 is both the starting width and the floor that
                // shrinking may not go below.
                for (int c = 0; c < 10; c++)
                    width[c] = minimum[c] = TextRenderer.MeasureText(invList.Columns[c].Text ?? "", font, Size.Empty,
                        TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width + 12;
                var rows = invRowTexts;
                int sample = Math.Min(rows.Count, ContactListLimit);
                for (int r = 0; r < sample; r++) {
                    var texts = rows[r];
                    if (texts == null) continue;
                    // Only the first nine columns are measured from row texts. Notes (column 9)
                    // takes whatever is left. Each row text counts at its width plus 8, capped at
                    // 200 scaled px, except Name (column 2), which is capped at ContactListLimit
                    // scaled px.
                    for (int c = 0; c < 9 && c < texts.Length; c++) {
                        var text = texts[c];
                        if (string.IsNullOrEmpty(text)) continue;
                        width[c] = Math.Max(width[c], Math.Min(TextRenderer.MeasureText(text, font, Size.Empty,
                            TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width + 8,
                            AppearancePixels(c == 2 ? ContactListLimit : 200)));
                    }
                }
                // The vertical scroll bar's width is reserved whether or not a scroll bar is
                // showing.
                int usable = invList.Width - 4 - SystemInformation.VerticalScrollBarWidth;
                int specific = 0;
                for (int c = 0; c < 9; c++) specific += width[c];
                int noteMinimum = Math.Max(minimum[9], AppearancePixels(ReadableFairDetails));
                // Example: usable 800, nine columns 900, Notes floor 150, Notes header 60, and say
                // the Name floor works out to 120 with Name at 300. Name gives 180, leaving 70.
                // Notes' floor drops to 80, and Notes gets max(80, 800 - 720) = 80.
                int deficit = specific + noteMinimum - usable;
                if (deficit > 0) {
                    int reclaim = Math.Min(deficit, Math.Max(0, width[2] - Math.Max(minimum[2],
                        AppearancePixels(ReadableFairDetails))));
                    width[2] -= reclaim; specific -= reclaim; deficit -= reclaim;
                }
                if (deficit > 0) {
                    int reclaim = Math.Min(deficit, Math.Max(0, noteMinimum - minimum[9]));
                    noteMinimum -= reclaim; deficit -= reclaim;
                }
                // Location, Brand and Number, in that order, shrink down to their header widths.
                // Columns 4 to 8 are never shrunk.
                foreach (int c in new[] { 3, 1, 0 }) {
                    if (deficit <= 0) break;
                    int reclaim = Math.Min(deficit, Math.Max(0, width[c] - minimum[c]));
                    width[c] -= reclaim; specific -= reclaim; deficit -= reclaim;
                }
                // Notes never goes below its floor, so the total can still exceed the usable
                // width.
                width[9] = Math.Max(noteMinimum, usable - specific);
                for (int c = 0; c < 10; c++) if (invList.Columns[c].Width != width[c]) invList.Columns[c].Width = width[c];
            } finally { invColumnsFitting = false; }
        }

        // Queue one deferred column fit; further requests while it is pending are dropped.
        void QueueInvColumns() {
            if (invList == null || invColumnsQueued || invList.IsDisposed || !invList.IsHandleCreated) return;
            invColumnsQueued = true;
            // The flag is cleared before the fit runs, so a request made during the fit queues a
            // new one. If BeginInvoke throws, the flag is reset so a later request can still
            // queue.
            try { invList.BeginInvoke(new Action(() => { invColumnsQueued = false; LayoutInvColumns(); })); }
            catch (InvalidOperationException) { invColumnsQueued = false; }
        }

        // Click a column header to sort that column (click again to flip the direction); the choice sticks
        // across refreshes.  Columns 4 to 8 sort as numbers, the others as text; ties go by stock number.
        void InvSortBy(int column) {
            if (invList == null || column < 0 || column >= invList.Columns.Count) return;
            // Clicking the same column again flips the direction. A different column starts
            // ascending.
            if (invSortChosen && invSortColumn == column) invSortDescending = !invSortDescending;
            else { invSortColumn = column; invSortDescending = false; invSortChosen = true; }
            RefreshInventory();
            // The automatic fit does not run while invColumnsUser is set, so only the clicked
            // column is widened, and only enough for its heading text. The assignment is wrapped
            // in the same flag LayoutInvColumns raises while it sets widths.
            if (invColumnsUser && invList.IsHandleCreated) {
                var c = invList.Columns[column];
                int width = TextRenderer.MeasureText(c.Text ?? "", invList.Font, Size.Empty,
                    TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width + 12;
                if (c.Width < width) {
                    invColumnsFitting = true;
                    try { c.Width = width; } finally { invColumnsFitting = false; }
                }
            }
            // After the reorder, the first selected row is scrolled back into view.
            if (invList.SelectedIndices.Count > 0) invList.EnsureVisible(invList.SelectedIndices[0]);
        }

        /// <summary>
        /// Sorts an index array against keys computed once per item, so the shown quantity and
        /// translated name are not recalculated on every comparison. It returns a new list and
        /// leaves the input list in its order.
        /// </summary>
        List<ImsItem> InvSorted(List<ImsItem> items) {
            int col = invSortColumn; int n = items.Count; bool down = invSortDescending;
            bool number = col >= 4 && col <= 8;
            var compare = System.Globalization.CultureInfo.CurrentCulture.CompareInfo;
            string[] texts = new string[n]; decimal[] values = new decimal[n]; int[] idx = new int[n];
            for (int i = 0; i < n; i++) {
                var it = items[i]; idx[i] = i;
                if (number) {
                    // The shown quantity is needed only for Quantity (4) and Value (7). Value is
                    // the shown quantity times AvgCost, and column 8 is Reorder.
                    decimal q = col == 4 || col == 7 ? WarehouseShownQuantity(it) : 0;
                    values[i] = col == 4 ? q : col == 5 ? it.AvgCost : col == 6 ? it.SalePrice : col == 7 ? q * it.AvgCost : it.Reorder;
                } else texts[i] = (col == 0 ? it.Number : col == 1 ? it.Brand
                    : col == 2 ? (data != null ? data.TrName(it.Name) : it.Name) : col == 3 ? it.Location : it.Notes) ?? "";
            }
            Array.Sort(idx, (x, y) => {
                int r;
                if (number) r = values[x].CompareTo(values[y]);
                else {
                    // Blank notes are ordered before the direction is applied, so they come last
                    // whether the sort is ascending or descending.
                    bool blankX = col == 9 && texts[x].Trim().Length == 0, blankY = col == 9 && texts[y].Trim().Length == 0;
                    if (blankX != blankY) return blankX ? 1 : -1;    // empty comments always end together
                    r = compare.Compare(texts[x], texts[y], System.Globalization.CompareOptions.IgnoreCase);
                }
                // The direction applies only to the chosen key. Ties always go by Number and then
                // Id, both ascending, which makes the result repeatable even though Array.Sort is
                // not stable.
                if (r != 0) return down ? -r : r;
                r = string.Compare(items[x].Number, items[y].Number, StringComparison.CurrentCulture);
                return r != 0 ? r : items[x].Id.CompareTo(items[y].Id);
            });
            return idx.Select(k => items[k]).ToList();
        }

        // Mark the sorted column's heading with an arrow; the sort state is kept by column index.
        void InvSortArrows() {
            if (invList == null) return;
            for (int i = 0; i < invList.Columns.Count; i++) {
                // Any old arrow is stripped first, so repeated calls never stack arrows on a
                // heading.
                string text = SortArrowless(invList.Columns[i].Text);
                string wanted = invSortChosen && i == invSortColumn
                    ? text + (invSortDescending ? InvSortDown : InvSortUp) : text;
                if (invList.Columns[i].Text != wanted) invList.Columns[i].Text = wanted;
            }
        }
        static string SortArrowless(string heading) {
            heading = heading ?? "";
            // Either arrow is cut by InvSortUp's length, which assumes both arrows are the same
            // length.
            return heading.EndsWith(InvSortUp, StringComparison.Ordinal) || heading.EndsWith(InvSortDown, StringComparison.Ordinal)
                ? heading.Substring(0, heading.Length - InvSortUp.Length) : heading;
        }

        void InvFilterCaptions() {
            if (invReorder == null || invOut == null) return;
            // Once the counts are known, the captions include the low-stock and out-of-stock
            // counts. Before that, they show the plain filter names.
            string low = invCountsKnown ? L.F("fltLowCount", invLowCount) : L.T("fltReorder");
            string gone = invCountsKnown ? L.F("fltOutCount", invOutCount) : L.T("fltOut");
            // Under high contrast, both captions use the system text color instead of the warning
            // colors.
            bool high = SystemInformation.HighContrast;
            invReorder.ForeColor = high ? SystemColors.ControlText : InvLowColor;
            invOut.ForeColor = high ? SystemColors.ControlText : Color.Firebrick;
            // The colors are refreshed on every call, but the top band is re-laid out only when a
            // caption text actually changed.
            if (invReorder.Text == low && invOut.Text == gone) return;
            invReorder.Text = low; invOut.Text = gone;
            if (invSearch != null && invSummary != null && invAll != null) LayoutInvTop();   // a wider caption needs the whole packing re-fit
        }

        void InvHelp() {
            if (invList == null) return;
            TextAccessController.SetHelp(invAll, L.T("invAllHelp"));
            TextAccessController.SetHelp(invReorder, L.T("reorderHelp"));
            TextAccessController.SetHelp(invOut, L.T("outHelp"));
            // Column help is attached only when the list has its expected 10 columns. The average
            // cost help includes the currency from Cur().
            if (invList.Columns.Count == 10) {
                TextAccessController.SetHelp(invList.Columns[5], L.F("hlpAvgCost", Cur()));
                TextAccessController.SetHelp(invList.Columns[6], L.T("hlpSalePrice"));
                TextAccessController.SetHelp(invList.Columns[7], L.T("hlpValue"));
                TextAccessController.SetHelp(invList.Columns[8], L.T("hlpReorder"));
            }
            foreach (Control c in new Control[] { lReorder, fReorder }) TextAccessController.SetHelp(c, L.T("hlpReorder"));
            foreach (Control c in new Control[] { lCost, fCost }) TextAccessController.SetHelp(c, L.T("hlpCost"));
            foreach (Control c in new Control[] { lSalePrice, fSalePrice }) TextAccessController.SetHelp(c, L.T("hlpSalePrice"));
            // The history move-cost help needs at least four history columns.
            if (fHist != null && fHist.Columns.Count > 3) TextAccessController.SetHelp(fHist.Columns[3], L.T("hlpMoveCost"));
        }

        // ---- Reports tab: layout ----
        void LayoutRepTop() {
            // The date captions and pickers chain left to right: a 2 px gap after each caption, 10
            // px before the next caption, then the two buttons at their minimum widths or their
            // text plus 24.
            lrFrom.Width = Math.Max(40, TextWidth(lrFrom) + 4); rFrom.Left = lrFrom.Right + 2;
            lrTo.Left = rFrom.Right + 10; lrTo.Width = Math.Max(30, TextWidth(lrTo) + 4); rTo.Left = lrTo.Right + 2;
            rRefresh.SetBounds(rTo.Right + 10, rRefresh.Top, Math.Max(100, TextWidth(rRefresh) + 24), rRefresh.Height);
            rCopy.SetBounds(rRefresh.Right + 6, rCopy.Top, Math.Max(140, TextWidth(rCopy) + 24), rCopy.Height);
        }

        void LayoutSalesRows() {
            // Labels get their text width plus 6 and buttons their text width plus 24, each with a
            // minimum. After that the split between the rows is recomputed.
            Func<Label, int> w = l => TextWidth(l) + 6;
            Func<Button, int, int> fit = (b, min) => Math.Max(min, TextWidth(b) + 24);
            lsFind.Width = Math.Max(80, w(lsFind)); lsQty.Width = Math.Max(35, w(lsQty));
            lsPrice.Width = Math.Max(70, w(lsPrice)); lsPhone.Width = Math.Max(60, w(lsPhone));
            sAddLine.Width = fit(sAddLine, 100); sOpen.Width = fit(sOpen, 80);
            sCancelDoc.Width = fit(sCancelDoc, ReadableFairDetails); sConvert.Width = fit(sConvert, ReadableFairResults);
            sSettings.Width = fit(sSettings, ReadableFairDetails);
            LayoutSalesSplit();
        }

        // ---- Main tabs: language, sales layout, column labels ----
        void ApplyImsLanguage() {
            // Returns until the main tabs exist.
            if (mainTabs == null) return;
            pgFinder.Text = L.T("tabFinder"); pgInv.Text = L.T("tabInv");
            pgSales.Text = L.T("tabSales"); pgRep.Text = L.T("tabRep");
            btnAddStock.Text = L.T("btnAddStock"); btnAddInvoice.Text = L.T("btnAddInv");
            UpdateRfqFinderButtons();
            invAll.Text = L.T("fltAllItems"); InvFilterCaptions();
            invAddB.Text = L.T("invAdd"); invReceiveB.Text = L.T("invReceive"); invEditB.Text = L.T("invEdit");
            invHistoryB.Text = L.T("invHistory"); invImportB.Text = L.T("invImport"); invCopyB.Text = L.T("btnCopy");
            InvActionTexts();
            SetColumns(invList, new[] { "colNumber","colBrand","colName","colLocation","colQty","colAvgCost","colSalePrice","colValue","colReorder","fNotes" });
            // This follows SetColumns so the sort arrow is reapplied after the headings are set.
            InvSortArrows();
            SetColumns(fHist, new[] { "colTime","colType","colQty","colMoveCost","colPriceMv","colDoc","colParty","colUser","colNote" });
            // Inventory editor fields
            lCat.Text = L.T("fCatSearch"); lNumber.Text = L.T("colNumber"); lBrand.Text = L.T("colBrand"); lName.Text = L.T("colName");
            lLocation.Text = L.T("colLocation"); lSalePrice.Text = L.T("colSalePrice"); lReorder.Text = L.T("colReorder");
            lQty.Text = L.T("fQty"); lCost.Text = L.T("fCost"); lSupplier.Text = L.T("fSupplier");
            lDocRef.Text = L.T("fDocRef"); lNote.Text = L.T("fNote"); fOpening.Text = L.T("fOpening");
            // In history mode the Cancel button reads Close.
            fSave.Text = L.T("btnSave"); fCancel.Text = L.T(invModeKey == "history" ? "btnClose" : "btnCancel");
            InvModeTexts();
            if (inventoryErrorSummary != null && inventoryErrorSummary.Text.Length > 0 && invModeKey == "add")
                CheckNewStockFields(false);    // restated model errors are in the current language
            // The top band is re-fit only after every inventory caption has its new text, since
            // its widths are measured from them.
            LayoutInvTop();
            InvHelp(); LayoutInvColumns(); LifecycleInventoryChanged();

            // Sales tab
            SalesLineMaintenanceState();
            lsType.Text = L.T("sDocType"); lsDate.Text = L.T("colDate"); lsPayment.Text = L.T("sPayment");
            lsTimbre.Text = L.T("sTimbre"); lsDue.Text = L.T("sDue"); lsCustomer.Text = L.T("colCustomer");
            lsAddress.Text = L.T("sAddress"); lsPhone.Text = L.T("sPhone"); sPro.Text = L.T("sPro");
            lsActivity.Text = L.T("sActivity"); lsFind.Text = L.T("sFind"); lsQty.Text = L.T("colQty"); lsPrice.Text = L.T("sPrice");
            sAddLine.Text = L.T("btnAddLine"); sRemoveLine.Text = L.T("btnRemoveLine"); sNew.Text = L.T("btnNew");
            sValidate.Text = L.T("btnValidate"); sPrintInv.Text = L.T("btnPrintInv"); sPrintBl.Text = L.T("btnPrintBl");
            sOpen.Text = L.T("btnOpen"); sCancelDoc.Text = L.T("btnCancelDoc"); sConvert.Text = L.T("btnConvert"); sSettings.Text = L.T("btnSettings");
            sDocsTitle.Text = PlanText("Documents", "Documents", "Documentos", "Belege", "单据");
            LayoutSalesRows();
            SetColumns(sLines, new[] { "colNumber", "colName", "colQty", "sPrice", "colTotal" });
            SetColumns(sDocs, new[] { "colDocNo", "colDate", "colCustomer", "colNet", "colStatus" });
            LayoutSalesDocColumns();
            FillSalesCombos();
            ApplyBusinessAnalyticsLanguage();
            SalesDocumentsApplyCountry();
            SalesDocumentsRefreshActions();
            ApplyTradingUpgradeLanguage();
            // With no current document, a new one is started. A read-only document is reloaded.
            // Otherwise only the title, lines and account line are refreshed.
            if (sCur == null) NewDoc(); else if (sReadOnly) LoadDoc(sCur); else { sDocTitle.Text = DocTitle(); ShowLines(); UpdateAccLine(); }
            ApplyClientsLanguage();
            ApplyLandedLanguage();

            // Inventory, documents and clients refresh only when data is loaded. Reports refresh
            // on every call.
            if (data != null) { RefreshInventory(); RefreshDocs(); RefreshClients(); }
            RefreshReports();
        }

        /// <summary>
        /// Requires read access first, then asks before discarding the current draft, and then
        /// opens the chosen file for review. Any exception is reported through Warn with its
        /// message.
        /// </summary>
        void IncomingOrderImportFile() {
            try {
                IncomingOrderDraft.RequireRead(ims, true);
                if (!ConfirmDiscardDraft()) return;
                using (var d = new OpenFileDialog {
                    Title = "Incoming customer purchase order / quotation",
                    Filter = "Excel, Word, CSV, PDF, photos|*.xlsx;*.xlsm;*.xls;*.docx;*.docm;*.dotx;*.dotm;*.csv;*.tsv;*.txt;*.pdf;*.png;*.jpg;*.jpeg;*.jfif;*.tif;*.tiff;*.bmp;*.gif|All files|*.*"}) {
                    // Cancelling the dialog leaves the current draft untouched.
                    if (d.ShowDialog(this) != DialogResult.OK) return;
                    var imported = ReadReviewedImportedDocument(d.FileName, true);
                    // A null result means there is nothing to review.
                    if (imported != null) IncomingOrderReview(imported);
                }
            } catch (Exception e) { Warn(e.Message); }
        }
 }
}
