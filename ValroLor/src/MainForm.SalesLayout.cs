/*
 * Builds and lays out the sales page: a document list panel on the left, a splitter, and a
 * scrolling editor for one document's header, customer, lines and totals. BuildSalesPage creates
 * the controls at base coordinates and wires their events. The layout methods recompute sizes from
 * the readability percent whenever the page is resized or the splitter moves. LayoutSalesSplit is
 * the central pass: it works out how wide the editor must be, gives the list its remembered width
 * when that fits, then lays out the list header, its columns and the editor. The sDocNeeds cache
 * and the sSplitBusy flag stop these passes from remeasuring or re-entering needlessly.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
namespace ValroLor
{
    public partial class MainForm
    {
        // =============================================================
        //  القيم تعرض بكامل عرضها، والسطر العلوي يلف دون قطع أو تمديد.
        // =============================================================
        #region Sales Layout
        private void BuildSalesPage()
        {
            Panel right = new Panel { Dock = DockStyle.Left, Width = 420 };
            Panel top = new Panel { Dock = DockStyle.Top, Height = 66 };
            // sRight and sRightTop are kept so the layout pass can resize them; the widths and
            // heights given here are replaced on the first layout.
            sRight = right; sRightTop = top;
            // عنوان القائمة يلف عند الضيق، والتصفية تحته، والأزرار تلتف على سطورها دون أن
            // تخرج من اللوحة أو تغطي التصفية — كل زر يكتمل نصه تحت أي خط تكبير.
            sDocsTitle = new Label { Left = 6, Top = 6, AutoSize = true, UseMnemonic = false,
                Font = new System.Drawing.Font("Tahoma", 11F, System.Drawing.FontStyle.Bold),
                ForeColor = Color.Navy };
            top.Controls.Add(sDocsTitle);
            // The positions given here for the filter and list buttons are provisional, because
            // LayoutSalesListHeader reflows them by the available width.
            sDocFilter = new ComboBox { Left = 6, Top = 6, Width = 170, DropDownStyle = ComboBoxStyle.DropDownList };
            sSettings = Btn(top, ContactListLimit, 4, 160);
            sOpen = Btn(top, 6, 34, 80);
            sCancelDoc = Btn(top, 90, 34, ReadableFairDetails);
            sConvert = Btn(top, 214, 34, ReadableFairResults);
            top.Controls.Add(sDocFilter);
            // The five initial widths match the five columns that SalesDocNeeds measures;
            // SalesDocListMin returns 0 unless there are exactly five.
            sDocs = List(new[] { 100, 76, 140, 104, 64 }, true);
            right.Controls.Add(sDocs); right.Controls.Add(top);
            sDocFilter.SelectedIndexChanged += (s, a) => RefreshDocs();
            sDocs.DoubleClick += (s, a) => OpenDoc();
            sOpen.Click += (s, a) => OpenDoc();
            sCancelDoc.Click += (s, a) => CancelDoc();
            sConvert.Click += (s, a) => ConvertDoc();
            sSettings.Click += (s, a) => CompanySettings();

            // With AutoScroll the editor scrolls when its controls exceed the visible area, so the
            // layout code subtracts AutoScrollPosition to work in unscrolled coordinates.
            SteadyScrollPanel ed = new SteadyScrollPanel { Dock = DockStyle.Fill, AutoScroll = true };
            sEd = ed;
            sDocTitle = new Label { Left = 8, Top = 6, Width = 600,
                Font = new System.Drawing.Font("Tahoma", 11F, System.Drawing.FontStyle.Bold),
                ForeColor = Color.Navy };
            ed.Controls.Add(sDocTitle);
            // y is the running top of the current row, and each block adds its row height before
            // the next row is placed.
            int y = 34;
            // السطر الأول: نوع الوثيقة والتاريخ وطريقة الدفع
            lsType = Lbl(ed, 8, y, 80);
            sType = new ComboBox { Left = 90, Top = y, Width = 160, DropDownStyle = ComboBoxStyle.DropDownList };
            ed.Controls.Add(sType);
            lsDate = Lbl(ed, 262, y, 45);
            sDate = new DateTimePicker { Left = 310, Top = y, Width = 110, Format = DateTimePickerFormat.Short };
            ed.Controls.Add(sDate);
            lsPayment = Lbl(ed, 430, y, 70);
            sPayment = new ComboBox { Left = 502, Top = y, Width = 130, DropDownStyle = ComboBoxStyle.DropDownList };
            ed.Controls.Add(sPayment);
            y += 30;
            // السطر الثاني: الضريبة والطابع الجبائي، وتاريخ الاستحقاق عند آجل السداد.
            sTvaOn = new CheckBox { Left = 8, Top = y + 2, Width = 70, Checked = true, Text = "TVA %" };
            ed.Controls.Add(sTvaOn);
            sTvaRate = Box(ed, 80, y, 40);
            lsTimbre = Lbl(ed, 135, y, ReadableFairDetails);
            // The timbre box is read-only and skipped by Tab, so it only displays a value.
            sTimbre = Box(ed, 258, y, 80); sTimbre.ReadOnly = true; sTimbre.TabStop = false;
            lsDue = Lbl(ed, 350, y, ReadableFairDetails);
            sDue = new DateTimePicker { Left = 472, Top = y, Width = 110, Format = DateTimePickerFormat.Short };
            ed.Controls.Add(sDue);
            // السطر الثالث: بطاقة الهاتف (هوية الزبون لا بيان فقط)
            y += 34;
            lsCustomer = Lbl(ed, 8, y, 80);
            sCustomer = new ComboBox { Left = 90, Top = y, Width = 260, DropDownStyle = ComboBoxStyle.DropDown };
            ed.Controls.Add(sCustomer);
            lsPhone = Lbl(ed, 362, y, 60);
            sPhone = Box(ed, 424, y, 140);
            y += 27;
            lsAddress = Lbl(ed, 8, y, 80);
            sAddress = Box(ed, 90, y, 474);
            // صف البطاقة الضريبية في الجزائر
            y += 27;
            Label lnif = Lbl(ed, 8, y, 30); lnif.Text = "NIF";
            sNif = Box(ed, 40, y, 130);
            Label lni2 = Lbl(ed, 178, y, 30); lni2.Text = "NIS";
            sNis = Box(ed, 210, y, ReadableFairDetails);
            Label lrc = Lbl(ed, 338, y, 25); lrc.Text = "RC";
            sRc = Box(ed, 365, y, 110);
            Label lai = Lbl(ed, 482, y, 22); lai.Text = "AI";
            sAi = Box(ed, 506, y, 90);
            y += 27;
            sPro = new CheckBox { Left = 8, Top = y + 2, Width = 200 };
            ed.Controls.Add(sPro);
            lsActivity = Lbl(ed, 212, y, ReadableFairResults);
            sActivity = Box(ed, 364, y, 232);
            // Committing a dropdown choice passes true to FillCustomer, while leaving the box
            // after typing passes false.
            sCustomer.SelectionChangeCommitted += (s, a) => FillCustomer(sCustomer.SelectedItem as string, true);
            // اختيار عميل بإعادة كتابة اسم تام أو مميز يلفق بياناته على صفقة جديدة
            sCustomer.Leave += (s, a) =>
            {
                // Leaving the box does nothing during finder-tour navigation, or when the current
                // document has an import provenance, so typed text is never applied to such a
                // document.
                if (finderTourNavigating || (sCur != null && !string.IsNullOrEmpty(sCur.ImportProvenance)))
                    return;
                FillCustomer(sCustomer.Text, false);
            };

            BuildAccLine(ed);
            // أسطر الصفقة
            y += 36;
            lsFind = Lbl(ed, 8, y, 80);
            sFind = Box(ed, 90, y, 200);
            lsQty = Lbl(ed, ContactListLimit, y, 35); sQty = Box(ed, 338, y, 50);
            lsPrice = Lbl(ed, 396, y, 70); sPrice = Box(ed, 468, y, 90);
            sAddLine = Btn(ed, 566, y - 1, 100);
            foreach (Label lb in new[] { lsFind, lsQty, lsPrice }) lb.UseCompatibleTextRendering = false;
            sFindList = new ListBox { Left = 90, Top = y + 24, Width = 470, Height = 70, IntegralHeight = false };
            ed.Controls.Add(sFindList);
            sFind.TextChanged += (s, a) => FindStockForSale();
            // The bounds check keeps the list selection and sFindHits from being read out of step.
            sFindList.SelectedIndexChanged += (s, a) =>
            {
                if (sFindList.SelectedIndex < 0 || sFindList.SelectedIndex >= sFindHits.Count) return;
                ImsItem pick = sFindHits[sFindList.SelectedIndex];
                sPrice.Text = pick.SalePrice.ToString("0.##", UI);
                // كمية افتراضية 1 حتى لا تترك فارغة ويظن الضغط على الإضافة غير فعال
                if (sQty.Text.Trim() == "" || (sQtyItem != null && sQtyItem.Id != pick.Id)) sQty.Text = "1";
                // sQtyItem remembers which item the typed quantity belongs to, so reselecting the
                // same item keeps the quantity while picking another resets it.
                sQtyItem = pick;
            };
            sAddLine.Click += (s, a) =>
            {
                if (sFindList.SelectedIndex < 0 || sFindList.SelectedIndex >= sFindHits.Count)
                { Quiet.Box(L.T("pickItem"), "Bluefield Parts Desk"); return; }
                try
                {
                    // A bad quantity or price, or a failure in AddLine, is shown as a warning, and
                    // the boxes are cleared only after a successful add.
                    AddLine(sFindHits[sFindList.SelectedIndex], ParseDec(sQty.Text), ParseDec(sPrice.Text));
                    sQty.Text = ""; sQtyItem = null; sFind.Focus();
                }
                catch (Exception ex) { Warn(ex.Message); }
            };
            SteadyClick.Attach(sAddLine);
            // Plain Enter in the quantity or price box presses Add only when the button is enabled
            // and the document is editable; once Enter matches, the key press is suppressed in
            // every case.
            KeyEventHandler enterAdd = (sender, e) =>
            {
                if (e.KeyCode != Keys.Return || e.Shift || e.Control || e.Alt)
                    return;
                e.Handled = e.SuppressKeyPress = true;
                if (sAddLine.Enabled && !sReadOnly)
                    sAddLine.PerformClick();
            };
            sQty.KeyDown += enterAdd; sPrice.KeyDown += enterAdd;
            SelectAllOnEntry(sQty); SelectAllOnEntry(sPrice);
            y += 100;
            sLines = new SmoothList { Left = 8, Top = y, Width = 660, Height = 170, View = View.Details, FullRowSelect = true, GridLines = true, HideSelection = false };
            foreach (int w in new[] { 110, 260, 60, 100, 110 }) sLines.Columns.Add("", w);
            ed.Controls.Add(sLines);
            y += 174;
            sRemoveLine = Btn(ed, 8, y, ReadableFairDetails);
            sTotals = new Label { Left = 140, Top = y + 4, Width = 530, Height = 40, Font = new System.Drawing.Font("Tahoma", 9.5F, System.Drawing.FontStyle.Bold), TextAlign = ContentAlignment.TopRight };
            ed.Controls.Add(sTotals);
            sRemoveLine.Click += (s, a) => {
                // The selected row index is used directly as the index into sCur.Lines, so
                // ShowLines must keep the rows in the same order as the lines.
                if (sReadOnly || sCur == null || sLines.SelectedIndices.Count == 0) return;
                sCur.Lines.RemoveAt(sLines.SelectedIndices[0]); ShowLines();
            };
            y += 76;
            sNew = Btn(ed, 8, y, 90);
            sValidate = Btn(ed, 102, y, ReadableFairResults);
            sValidate.UseMnemonic = false;
            sPrintInv = Btn(ed, 256, y, ReadableFairResults);
            sPrintBl = Btn(ed, 410, y, 200);
            // New builds a document only when ConfirmDiscardDraft returns true.
            sNew.Click += (s, a) => { if (ConfirmDiscardDraft()) NewDoc(); };
            sValidate.Click += (s, a) => ValidateDoc();
            sPrintInv.Click += (s, a) => PrintDoc(false);
            sPrintBl.Click += (s, a) => PrintDoc(true);
            // عند تغيير الضريبة تعاد الحسابات
            sTvaOn.CheckedChanged += (s, a) => { if (!sReadOnly && sCur != null) ShowLines(); };
            sTvaRate.TextChanged += (s, a) => { if (!sReadOnly && sCur != null) ShowLines(); };
            // The due date is enabled only for payment index 3 on an editable document.
            sPayment.SelectedIndexChanged += (s, a) => { sDue.Enabled = !sReadOnly && sPayment.SelectedIndex == 3; if (!sReadOnly && sCur != null) ShowLines(); };
            // فاصل يمين/يسار — the divider between the document list and the deal form.
            sSplit = new Splitter { Dock = DockStyle.Left, Width = 6, MinSize = ContactListLimit, MinExtra = ContactListLimit };
            sSplit.Paint += (s, e) =>
            {
                using (Pen line = new Pen(Color.FromArgb(200, 200, 200)))
                    e.Graphics.DrawLine(line, sSplit.Width / 2, 0, sSplit.Width / 2, sSplit.Height);
            };
            // sSplitDragging marks an active drag, so LayoutSalesSplit takes the remembered width
            // from sRight while the mouse is down.
            sSplit.MouseDown += (s, a) => { sSplitDragging = true; };
            sSplit.MouseUp += (s, a) =>
            {
                if (!IsHandleCreated) return;
                // Clearing the flag is posted with BeginInvoke so it runs after the current
                // message; if posting throws InvalidOperationException, the flag is cleared
                // directly.
                try { BeginInvoke(new Action(() => { sSplitDragging = false; })); }
                catch (InvalidOperationException) { sSplitDragging = false; }
            };
            sSplit.SplitterMoved += (s, a) =>
            {
                int pos = sSplit.SplitPosition;
                // The split position is stored as an unscaled width; e.g. 450 px at 150 percent
                // stores 300, which SalesPx turns back into 450 at the same percent or 300 at 100.
                if (pos > 0) sListUserWidth = pos * 100 / SalesPercent;
                sSplitDragging = false;
                LayoutSalesSplit();
            };
            // WinForms docks the most recently added control first, so adding the editor, then the
            // splitter, then the list places them as list, splitter, editor from left to right.
            pgSales.Controls.Add(ed);
            pgSales.Controls.Add(sSplit);
            pgSales.Controls.Add(right);
            BuildSalesLineMaintenance();
            // Every resize of the sales page reruns the full split layout.
            pgSales.Resize += (s, a) => LayoutSalesSplit();
        }

        /// <summary>
        /// Scale factor for the whole page; a missing or non-positive readability percent falls
        /// back to 100, which leaves sizes unscaled.
        /// </summary>
        private int SalesPercent
        {
            get
            {
                if (readability != null && readability.Percent > 0) return readability.Percent;
                return 100;
            }
        }

        /// <summary>
        /// Scales a base pixel value with rounding; e.g. 278 at 130 percent is 361.4, which becomes
        /// 361.
        /// </summary>
        private int SalesPx(int value)
        {
            return (int)Math.Round(value * SalesPercent / 100d);
        }

        /// <summary>
        /// Controls whose width the editor layout stretches; SalesMinRight ignores their current
        /// right edges and adds their fixed needs separately, and entries may be null.
        /// </summary>
        private Control[] SalesStretched()
        {
            return new Control[] { sDocTitle, sAccLine, sDocumentHelp, sCustomer, lsPhone, sPhone, sAddress, sActivity,
                sRegistrationCountry, sRegistrationEdit, sDocumentLanguage, sDocumentDetails, lsFind, sFind, lsQty, sQty,
                lsPrice, sPrice, sAddLine, sFindList, sLines, sTotals };
        }

        /// <summary>
        /// A side button is at least 278 scaled px wide, and wider when its text plus 24 scaled px
        /// of padding needs more.
        /// </summary>
        private int SalesButtonWidth(Control button)
        {
            return Math.Max(SalesPx(278), TextWidth(button) + SalesPx(24));
        }

        /// <summary>
        /// The mouse-up that follows entry reselects everything unless the user dragged a
        /// selection, and the flag reset means later clicks place the caret normally.
        /// </summary>
        private static void SelectAllOnEntry(TextBox box)
        {
            bool entered = false;
            box.Enter += (s, a) => { entered = true; box.SelectAll(); };
            box.MouseUp += (s, a) =>
            {
                if (!entered) return;
                entered = false;
                if (box.SelectionLength == 0) box.SelectAll();
            };
            box.Leave += (s, a) => { entered = false; };
        }

        /// <summary>
        /// Returns the minimum editor right edge in unscrolled coordinates: the scaled base, the
        /// right edge of every non-stretched control, and the width each stretched row needs,
        /// whichever is largest.
        /// </summary>
        private int SalesMinRight()
        {
            int scrollX = sEd.AutoScrollPosition.X;
            int need = SalesPx(SalesBaseRight);
            Control[] stretched = SalesStretched();
            foreach (Control c in sEd.Controls)
                if (Array.IndexOf(stretched, c) < 0)
                    need = Math.Max(need, c.Right - scrollX);
            // The find row needs its label, a find box of ReadableFairResults scaled px, then
            // quantity, price and the Add button with their gaps, measured from the customer
            // label's left.
            need = Math.Max(need, lsCustomer.Left - scrollX + lsFind.Width + SalesPx(2) + SalesPx(ReadableFairResults) + SalesPx(10) +
                lsQty.Width + SalesPx(3) + sQty.Width + SalesPx(8) + lsPrice.Width + SalesPx(2) + sPrice.Width + SalesPx(8) + sAddLine.Width);
            // The customer row needs a 260 px combo, a gap, and the phone label and box.
            need = Math.Max(need, sCustomer.Left - scrollX + SalesPx(260) + SalesPx(12) + lsPhone.Width + SalesPx(2) + sPhone.Width);
            // The registration and document-detail rows count only when those controls exist; each
            // needs a 230 px field, a gap and a side button.
            if (sRegistrationEdit != null && sRegistrationCountry != null)
                need = Math.Max(need, sRegistrationCountry.Left - scrollX + SalesPx(230) + SalesPx(8) + SalesButtonWidth(sRegistrationEdit));
            if (sDocumentDetails != null && sDocumentLanguage != null)
                need = Math.Max(need, sDocumentLanguage.Left - scrollX + SalesPx(230) + SalesPx(8) + SalesButtonWidth(sDocumentDetails));
            return need;
        }

        private void LayoutSalesSplit()
        {
            Control holder = sRight == null ? null : sRight.Parent;
            // The pass is skipped until the list is parented with a positive width; sSplitBusy
            // stops re-entry when the width changes below raise events that call back here.
            if (sRight == null || sEd == null || holder == null || holder.ClientSize.Width <= 0 || sSplitBusy) return;
            sSplitBusy = true;
            try
            {
                // During a drag the list's current width becomes the remembered unscaled width.
                if (sSplitDragging && sRight.Width > 0)
                    sListUserWidth = sRight.Width * 100 / SalesPercent;
                LayoutSalesHeight();
                int sw = holder.DisplayRectangle.Width, spW = sSplit == null ? 0 : sSplit.Width;
                int need = SalesMinRight();
                int contentBottom = 0;
                foreach (Control qc in sEd.Controls)
                    contentBottom = Math.Max(contentBottom, qc.Bottom - sEd.AutoScrollPosition.Y);
                // The editor side needs its minimum right edge plus 8 scaled px, plus a scrollbar
                // width when its content is taller than the editor.
                int sideNeed = need + SalesPx(8) +
                    (contentBottom + 4 > sEd.Height ? SystemInformation.VerticalScrollBarWidth : 0);
                int sMin = ContactListLimit;
                // Without a remembered width the list prefers 36 percent of the page, held between
                // 380 and 620 scaled px and never below the column minimum; e.g. at 100 percent a
                // 1400 px page gives 504.
                int preferRw = sListUserWidth > 0
                    ? SalesPx(sListUserWidth)
                    : Math.Max(SalesDocListMin(), Math.Max(SalesPx(380), Math.Min(SalesPx(620), sw * 36 / 100)));
                // The list gets its preferred width unless that leaves the editor less than
                // sideNeed, but never less than ContactListLimit; when both limits cannot hold,
                // the floor wins.
                int rw = Math.Max(sMin, Math.Min(preferRw, sw - spW - sideNeed));
                if (sRight.Width != rw) sRight.Width = rw;
                // The splitter limits use the same bounds, so dragging cannot squeeze the editor
                // below sideNeed while the page has room.
                if (sSplit != null) { sSplit.MinSize = sMin; sSplit.MinExtra = Math.Max(sMin, Math.Min(sideNeed, sw - spW - sMin)); }
                LayoutSalesListHeader();
                LayoutSalesDocColumns();
                // The editor's right edge is its client width less 8 px, capped at SalesMaxRight
                // but never below need; adding AutoScrollPosition.X converts it to scrolled
                // coordinates.
                int right = Math.Max(need, Math.Min(SalesPx(SalesMaxRight), sEd.ClientSize.Width - SalesPx(8)));
                LayoutSalesEditor(right + sEd.AutoScrollPosition.X);
            }
            finally { sSplitBusy = false; }
        }
        // -- قائمة المستندات في الصفقة ---------------------------------------------
        private void LayoutSalesListHeader()
        {
            // Places the title, filter and buttons inside sRightTop, then sizes that panel to fit
            // them.
            int sidePad = SalesPx(6), topPad = SalesPx(6), gap = SalesPx(4);
            int rightEdge = sRightTop.ClientSize.Width - sidePad;
            int cx = sidePad, top = topPad;
            if (sDocsTitle != null)
            {
                // The title is centred vertically against the filter's height.
                sDocsTitle.Location = new Point(sidePad, top + Math.Max(0, (sDocFilter.Height - sDocsTitle.Height) / 2));
                cx = sDocsTitle.Right + SalesPx(10);
            }
            // التصفية تنزل سطرا حين لم يبق لها ولعنوانها معا ما يكفي، فيبقيان معا على السطر نفسه
            // لا إحداهما بعرض واحد في السطر العلوي والأخرى تحته.
            int fw = Math.Min(SalesPx(260), rightEdge - cx);
            // When fewer than ReadableFairResults scaled px remain after the title, the filter
            // starts a new line; its width is still raised to at least ReadableFairDetails scaled
            // px.
            if (fw < SalesPx(ReadableFairResults))
            {
                top = (sDocsTitle == null ? top : sDocsTitle.Bottom) + gap; cx = sidePad;
                fw = Math.Min(SalesPx(260), rightEdge - sidePad);
            }
            sDocFilter.SetBounds(cx, top, Math.Max(SalesPx(ReadableFairDetails), fw), sDocFilter.Height);
            top = Math.Max(sDocFilter.Bottom, sDocsTitle == null ? 0 : sDocsTitle.Bottom) + SalesPx(8);
            // Buttons flow in this order, optional ones only when created, and all are given the
            // tallest button's height.
            List<Control> buttons = new List<Control> { sOpen, sCancelDoc, sConvert };
            if (sCopyDocument != null) buttons.Add(sCopyDocument);
            if (customerQuoteButton != null) buttons.Add(customerQuoteButton);
            if (salesShare != null) buttons.Add(salesShare);
            buttons.Add(sSettings);
            int bh = 0;
            foreach (Control b in buttons) bh = Math.Max(bh, b.Height);
            cx = sidePad;
            foreach (Control b in buttons)
            {
                if (b.Height != bh) b.Height = bh;
                // A button wraps when it would pass the right edge, except the first on a line,
                // which stays even when too wide, so no line is left empty.
                if (cx > sidePad && cx + b.Width > rightEdge)
                { cx = sidePad; top += bh + gap; }
                b.Location = new Point(cx, top);
                cx += b.Width + gap;
            }
            // The panel height follows the wrapped lines; e.g. two rows of 30 px buttons starting
            // at 40 with a 4 px gap end at 104, giving 112 at 100 percent.
            int neededHead = top + bh + SalesPx(8);
            if (sRightTop.Height != neededHead) sRightTop.Height = neededHead;
        }
        private int[] SalesDocNeeds()
        {
            // The key changes with font size, sDocsVersion or column headings, so measurements are
            // reused until one of those changes.
            string key = sDocs.Font.Size + "|" + sDocsVersion + "|" +
                String.Join("|", sDocs.Columns.Cast<ColumnHeader>().Select(c => c.Text).ToArray());
            if (sDocNeeds != null && key == sDocNeedsKey) return sDocNeeds;
            int[] need = new int[5];
            // Headers get 12 px of padding, while cells get 6 px; sDocStatusHead keeps the status
            // header's own width for SalesDocMins.
            for (int col = 0; col < 5; col++)
                need[col] = TextRenderer.MeasureText(sDocs.Columns[col].Text, sDocs.Font, Size.Empty,
                    TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width + 12;
            sDocStatusHead = need[4];
            // Only the first ContactListLimit rows are measured, which bounds the cost on long
            // lists.
            for (int row = 0; row < Math.Min(sDocs.Items.Count, ContactListLimit); row++)
                for (int col = 0; col < 5 && col < sDocs.Items[row].SubItems.Count; col++)
                    need[col] = Math.Max(need[col], TextRenderer.MeasureText(sDocs.Items[row].SubItems[col].Text, sDocs.Font, Size.Empty,
                        TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width + 6);
            sDocNeedsKey = key;
            sDocNeeds = need;
            return need;
        }
        private int[] SalesDocMins()
        {
            // The cached array is cloned so the cache stays intact; column 2 gets a fixed 60
            // scaled px floor, and the status column may shrink to its header width or 64 scaled
            // px, whichever is larger.
            int[] mn = (int[])SalesDocNeeds().Clone();
            mn[4] = Math.Min(mn[4], Math.Max(sDocStatusHead, SalesPx(64)));
            mn[2] = SalesPx(60);
            return mn;
        }
        private int SalesDocListMin()
        {
            if (sDocs == null || sDocs.Columns.Count != 5) return 0;
            // Sum of the column floors plus 4 px and a scrollbar width.
            int min = 4 + SystemInformation.VerticalScrollBarWidth;
            foreach (int w in SalesDocMins()) min += w;
            return min;
        }
        /// <summary>
        /// Sum of the widths of all columns except column 2.
        /// </summary>
        private static int SalesDocOthers(int[] w)
        {
            return w[0] + w[1] + w[3] + w[4];
        }
        // يعيد ما لم يجد له مكانا.
        private static int SalesDocGive(int[] w, int[] floor, int missing)
        {
            if (missing <= 0) return missing;
            // Shrinks every column except 2 toward its floor in proportion to its spare room,
            // changing w in place; e.g. spares of 30 and 10 with 20 missing take 15 and 5 and
            // return 0.
            int spare = 0;
            for (int i = 0; i < 5; i++)
                if (i != 2) spare += Math.Max(0, w[i] - floor[i]);
            if (spare <= 0) return missing;
            int give = Math.Min(missing, spare);
            int left = give;
            for (int i = 0; i < 5; i++)
            {
                if (i != 2 && left > 0)
                {
                    // Rounding up can use up left before the later columns, which then keep their
                    // width, but the total taken never exceeds give.
                    int take = Math.Min(left, (int)Math.Ceiling((double)Math.Max(0, w[i] - floor[i]) * give / spare));
                    w[i] -= take;
                    left -= take;
                }
            }
            return missing - give;
        }
        #endregion
    }
}
