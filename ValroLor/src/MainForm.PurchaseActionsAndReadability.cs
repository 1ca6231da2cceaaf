/*
 * Handles the purchase-order editor actions and the readability (zoom) setup of the main window.
 * Purchase actions copy the editor into poCurrent and call poStore to save, order, receive or
 * cancel. After each call they redisplay through PurchaseShow and PurchaseFillOrders, using the
 * order the store returns or reloads. The readability part wraps mainTabs in a scrollable canvas
 * under a menu strip with size controls and hands the surfaces to a ReadabilityController. Wheel
 * or key steps go through a debounce: SetReadabilityTarget records a pending target that the size
 * label shows at once, and a 120 ms timer later applies it. readabilityPending and
 * readabilityTarget are shared by these methods, and TakeReadabilityTarget consumes them before
 * any direct request, so a direct change starts from the value the user currently sees.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace ValroLor
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Copies every editor control into poCurrent. Dates become yyyy-MM-dd strings. The lines
        /// list is rebuilt from the grid: each row's Tag must hold the PurchaseLine it was made
        /// from, which supplies Id and ItemId, while quantity and price are re-parsed from the
        /// "quantity" and "price" cells. Number and Description are not copied into the rebuilt
        /// lines.
        /// </summary>
        void PurchaseReadEditor()
        {
            if (poCurrent == null) return;
            // Commits a cell still being edited, so the values read below include the user's last
            // change.
            poLines.EndEdit();
            poCurrent.Supplier = poSupplier.Text;
            poCurrent.SupplierReference = poReference.Text;
            poCurrent.Date = poDate.Value.ToString("yyyy-MM-dd");
            poCurrent.Currency = poCurrency.Text;
            poCurrent.ExchangeRate = ImsStore.ParseNumber(PurchaseRateText());
            poCurrent.FxDate = poFxDate.Value.ToString("yyyy-MM-dd");
            poCurrent.FxSource = poFxSource.Text;
            poCurrent.Notes = poNotes.Text;
            // The warehouse is only replaced when the combo holds a PurchaseWarehouseChoice;
            // otherwise poCurrent keeps its previous WarehouseId.
            if (poWarehouse.SelectedItem is PurchaseWarehouseChoice)
                poCurrent.WarehouseId = ((PurchaseWarehouseChoice)poWarehouse.SelectedItem).Id;
            var lines = new List<PurchaseLine>();
            foreach (DataGridViewRow row in poLines.Rows)
            {
                var source = (PurchaseLine)row.Tag;
                lines.Add(new PurchaseLine
                {
                    Id = source.Id,
                    ItemId = source.ItemId,
                    Quantity = ImsStore.ParseNumber(Convert.ToString(row.Cells["quantity"].Value)),
                    UnitPrice = ImsStore.ParseNumber(Convert.ToString(row.Cells["price"].Value))
                });
            }
            poCurrent.Lines = lines;
        }

        /// <summary>
        /// With issue false this saves a draft. With issue true, an order that is already stored
        /// (non-empty Id) and has no unsaved edits is ordered straight away with its current
        /// Revision. In every other case the editor is saved as a draft first, and that draft is
        /// then ordered.
        /// </summary>
        void PurchaseSave(bool issue)
        {
            if (poCurrent == null) return;
            poLines.EndEdit();
            // An empty Id means the order has never been stored, so it must go through SaveDraft
            // before it can be ordered.
            if (issue && poCurrent.Id != "" && !poDirty)
            {
                PurchaseOrder ordered = poStore.Order(poCurrent.Id, poCurrent.Revision);
                PurchaseShow(ordered);
                PurchaseFillOrders(ordered.Id);
                return;
            }
            // The draft is shown and the list refilled before ordering. If Order then throws, the
            // view already reflects the saved draft.
            PurchaseReadEditor();
            PurchaseOrder saved = poStore.SaveDraft(poCurrent);
            PurchaseShow(saved);
            PurchaseFillOrders(saved.Id);
            if (issue)
            {
                // Uses the Revision of the draft SaveDraft just returned, not the older one held
                // before saving.
                saved = poStore.Order(saved.Id, saved.Revision);
                PurchaseShow(saved);
                PurchaseFillOrders(saved.Id);
            }
        }

        /// <summary>
        /// Reloads the shown order from the store only when it is stored and has no unsaved edits,
        /// so a refresh never overwrites work flagged by poDirty. Otherwise, or when loading
        /// throws, it only re-evaluates control enabling.
        /// </summary>
        void PurchaseRefreshCurrent()
        {
            if (poCurrent == null || poCurrent.Id == "" || poDirty)
            {
                PurchaseEnable();
                return;
            }
            try
            {
                // The id is captured once so the same value is passed to both calls, whatever
                // PurchaseShow does to poCurrent.
                string id = poCurrent.Id;
                PurchaseShow(poStore.Load(id));
                PurchaseFillOrders(id);
            }
            catch (Exception)
            {
                PurchaseEnable();
            }
        }

        /// <summary>
        /// Lets the user pick one inventory item for a draft order and appends it as a new grid row
        /// with quantity 1 and the item's average cost converted by the exchange rate. Non-draft
        /// orders are left untouched.
        /// </summary>
        void PurchaseAddItem()
        {
            if (poCurrent == null || poCurrent.Status != "draft") return;
            using (var form = new Form
            {
                Text = PurchaseText.T("poAdd"),
                Font = this.Font,
                Width = 680,
                Height = 470,
                MinimumSize = new Size(520, 350),
                StartPosition = FormStartPosition.CenterParent,
                MinimizeBox = false
            })
            {
                var search = new TextBox { Dock = DockStyle.Top };
                var list = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false };
                list.Columns.Add(PurchaseText.T("poItem"), 145);
                list.Columns.Add(PurchaseText.T("poDescription"), 370);
                // Rebuilds the list from ims.Items ordered by Number. It matches the trimmed
                // search text case-insensitively anywhere in "brand number name" and keeps at most
                // 2000 rows. Empty text matches every item.
                Action fill = () =>
                {
                    list.Items.Clear();
                    string text = search.Text.Trim();
                    foreach (ImsItem item in ims.Items.Values
                        .OrderBy(x => x.Number)
                        .Where(x => text == "" || (x.Brand + " " + x.Number + " " + x.Name).IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0)
                        .Take(2000))
                    {
                        list.Items.Add(new ListViewItem(new[] { item.Number, item.Name }) { Tag = item });
                    }
                };
                // The list is refilled on every keystroke, and the call after it fills it once
                // before the dialog opens.
                search.TextChanged += (s, args) => fill();
                fill();
                var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 37, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(5) };
                var close = new Button { Text = PurchaseText.T("poClose"), Width = 85, Height = 25, DialogResult = DialogResult.Cancel };
                var add = new Button { Text = PurchaseText.T("poAdd"), AutoSize = true, Height = 25 };
                // Add and double-click only close the dialog when a row is selected. When OK comes
                // back, SelectedItems[0] below therefore always exists.
                Action accept = () =>
                {
                    if (list.SelectedItems.Count > 0) form.DialogResult = DialogResult.OK;
                };
                add.Click += (s, args) => accept();
                list.DoubleClick += (s, args) => accept();
                buttons.Controls.AddRange(new Control[] { close, add });
                form.Controls.Add(list);
                form.Controls.Add(search);
                form.Controls.Add(buttons);
                // Escape closes the dialog with Cancel, the same as the Close button.
                form.CancelButton = close;
                if (form.ShowDialog(this) != DialogResult.OK) return;

                var chosen = (ImsItem)list.SelectedItems[0].Tag;
                // The id is "L" plus a 32-digit hex GUID, which keeps it distinct from the ids of
                // other lines in the grid.
                var line = new PurchaseLine
                {
                    Id = "L" + Guid.NewGuid().ToString("N"),
                    ItemId = chosen.Id,
                    Number = chosen.Number,
                    Description = chosen.Name,
                    Quantity = 1m,
                    UnitPrice = chosen.AvgCost
                };
                decimal rate;
                // AvgCost is divided by the exchange rate and rounded to 4 places. For example,
                // AvgCost 12.00 at rate 1.2 gives 10.0000. If the rate text does not parse with
                // the current culture or is not positive, the unconverted AvgCost stays as the
                // price.
                if (decimal.TryParse(PurchaseRateText(), out rate) && rate > 0m)
                    line.UnitPrice = Math.Round(chosen.AvgCost / rate, 4, MidpointRounding.AwayFromZero);
                // The row's values are written as display strings with the price trimmed to at
                // most 4 decimals. The Tag set next is what PurchaseReadEditor reads back for Id
                // and ItemId.
                int index = poLines.Rows.Add(new object[] { line.Number, line.Description, "1", line.UnitPrice.ToString("0.####"), "0", "1" });
                poLines.Rows[index].Tag = line;
                // Marking the order dirty stops PurchaseSave from taking its order-only shortcut
                // and stops PurchaseRefreshCurrent from reloading over the new row.
                poDirty = true;
                PurchaseUpdateTotals();
            }
        }

        /// <summary>
        /// Opens the receive dialog on a freshly loaded copy of the order and, after OK, passes the
        /// dialog's operation id, date, reference, quantities and warehouse to poStore.Receive.
        /// </summary>
        void PurchaseReceive()
        {
            if (poCurrent == null) return;
            using (var dialog = new PurchaseReceiveForm(poStore.Load(poCurrent.Id), this.Font, ims))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                string id = poCurrent.Id;
                try
                {
                    // If Receive throws, the exception still leaves this method, but only after
                    // the finally block below has run.
                    PurchaseShow(poStore.Receive(id, dialog.OperationId, dialog.ReceiptDate, dialog.Reference, dialog.Quantities, dialog.WarehouseId));
                }
                finally
                {
                    // Whether or not Receive succeeded, the order is reloaded, the list refilled
                    // and stock views updated, so the screen matches what the store holds. Any
                    // failure during this refresh is discarded.
                    try
                    {
                        PurchaseShow(poStore.Load(id));
                        PurchaseFillOrders(id);
                        AfterStockChange();
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Asks for a cancellation reason in a fixed dialog, then cancels the order through poStore
        /// with its current Revision.
        /// </summary>
        void PurchaseCancel()
        {
            if (poCurrent == null) return;
            using (var form = new Form
            {
                Text = PurchaseText.T("poReason"),
                Font = this.Font,
                Width = 510,
                Height = 225,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterParent,
                MinimizeBox = false,
                MaximizeBox = false
            })
            {
                var reason = new TextBox { Left = 12, Top = 12, Width = 470, Height = 102, Multiline = true, MaxLength = 2000 };
                var close = new Button { Text = PurchaseText.T("poClose"), Left = 390, Top = 130, Width = 90, Height = 25, DialogResult = DialogResult.Cancel };
                var confirm = new Button { Text = PurchaseText.T("poCancel"), Left = 240, Top = 130, Width = 140, Height = 25 };
                // A blank or whitespace-only reason shows a warning and leaves the dialog open.
                // The reason is passed on untrimmed, up to the 2000 characters the box allows.
                confirm.Click += (s, args) =>
                {
                    if (reason.Text.Trim() == "")
                    {
                        Warn(PurchaseText.T("poErrReason"));
                        return;
                    }
                    form.DialogResult = DialogResult.OK;
                };
                form.Controls.AddRange(new Control[] { reason, close, confirm });
                form.CancelButton = close;
                if (form.ShowDialog(this) == DialogResult.OK)
                {
                    PurchaseShow(poStore.Cancel(poCurrent.Id, poCurrent.Revision, reason.Text));
                    PurchaseFillOrders(poCurrent.Id);
                }
            }
        }

        /// <summary>
        /// Builds a plain-text history from a freshly loaded order and shows it read-only. Receipts
        /// come first, each with its lines, then every event with time, actor, action and detail.
        /// Only stored orders have a history.
        /// </summary>
        void PurchaseHistory()
        {
            if (poCurrent == null || poCurrent.Id == "") return;
            PurchaseOrder order = poStore.Load(poCurrent.Id);
            var text = new StringBuilder();
            foreach (PurchaseReceipt receipt in order.Receipts)
            {
                text.AppendLine(receipt.Date + "  " + receipt.Id + "  [" + receipt.State + "]");
                text.AppendLine(receipt.Reference);
                text.AppendLine(receipt.WarehouseName + " [" + receipt.WarehouseId + "]");
                foreach (PurchaseReceiptLine line in receipt.Lines)
                {
                    // First() throws InvalidOperationException when a receipt line's OrderLineId
                    // matches no line of the order, so every receipt line must refer to an
                    // existing order line.
                    PurchaseLine ordered = order.Lines.First(x => x.Id == line.OrderLineId);
                    text.AppendLine("  " + ordered.Number + "  " + line.Quantity.ToString("0.####") + " × " + line.UnitCost.ToString("0.####") + " " + order.StockCurrency);
                }
                text.AppendLine();
            }
            foreach (PurchaseEvent entry in order.Events)
                text.AppendLine(entry.WhenUtc + "  " + entry.Actor + "  " + entry.Action + "  " + entry.Detail);

            using (var form = new Form
            {
                Text = order.Id + " · " + PurchaseText.T("poHistory"),
                Font = this.Font,
                Width = 850,
                Height = 510,
                MinimumSize = new Size(600, 350),
                StartPosition = FormStartPosition.CenterParent,
                MinimizeBox = false
            })
            {
                // With word wrap off and both scroll bars, each history entry stays on one line
                // and long lines scroll sideways.
                var view = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Text = text.ToString(), BackColor = Color.White };
                var close = new Button { Dock = DockStyle.Bottom, Height = 27, Text = PurchaseText.T("poClose"), DialogResult = DialogResult.Cancel };
                form.Controls.Add(view);
                form.Controls.Add(close);
                form.CancelButton = close;
                form.ShowDialog(this);
            }
        }

        /// <summary>
        /// Creates the 120 ms debounce timer and the ReadabilityInput hook. The hook gets the
        /// ownership filter, the step callback and a reset to 110. Cleanup is attached to both
        /// FormClosed and Disposed so it runs whichever comes first. It clears the pending flag
        /// before stopping and disposing the timer and the hook.
        /// </summary>
        void BuildReadabilityInput()
        {
            readabilityApply = new System.Windows.Forms.Timer { Interval = 120 };
            readabilityApply.Tick += (s, args) => ApplyPendingReadability();
            readabilityInput = new ReadabilityInput(ReadabilityInputOurs, StepReadability, () => SetReadabilityTarget(110));
            EventHandler release = (s, args) =>
            {
                readabilityPending = false;
                readabilityApply.Stop();
                readabilityApply.Dispose();
                readabilityInput.Dispose();
            };
            FormClosed += (s, args) => release(this, EventArgs.Empty);
            Disposed += release;
        }

        /// <summary>
        /// Decides whether input aimed at a window handle should change this form's readability.
        /// Input is refused while readability is not built, the form is being disposed, or the tour
        /// display is active. It is also refused when the handle is not a WinForms control, lies
        /// inside a WebBrowser or WebView2 control, or is a combo box whose list is dropped down.
        /// </summary>
        bool ReadabilityInputOurs(IntPtr handle)
        {
            if (readability == null || IsDisposed || Disposing || tourDisplayActive) return false;
            Control target = Control.FromChildHandle(handle);
            if (target == null) return false;
            for (Control control = target; control != null; control = control.Parent)
            {
                string typeName = control.GetType().FullName ?? "";
                if (control is WebBrowser || typeName.StartsWith("Microsoft.Web.WebView2.", StringComparison.Ordinal))
                    return false;
            }
            var combo = target as ComboBox;
            if (combo != null && combo.IsHandleCreated && combo.DroppedDown) return false;
            // Walks up through owner forms, and through the forms of parents for embedded forms.
            // Controls in dialogs owned by this form therefore count as this form's too.
            for (Form form = target.FindForm(); form != null; form = form.Owner ?? (form.Parent == null ? null : form.Parent.FindForm()))
            {
                if (form == this) return true;
            }
            return false;
        }

        int ReadabilityShown
        {
            // The pending target when a step is waiting for the timer, otherwise the applied
            // percent. readability must not be null when nothing is pending.
            get { return readabilityPending ? readabilityTarget : readability.Percent; }
        }

        /// <summary>
        /// Returns the value the user currently sees and cancels any pending step, so the caller
        /// can request that value directly instead of having the timer apply it later.
        /// </summary>
        int TakeReadabilityTarget()
        {
            int percent = ReadabilityShown;
            readabilityPending = false;
            if (readabilityApply != null) readabilityApply.Stop();
            return percent;
        }

        /// <summary>
        /// Each notch is 10 percent. For example, a shown 120 with notches -2 gives a target of
        /// 100, before normalizing.
        /// </summary>
        void StepReadability(int notches)
        {
            SetReadabilityTarget(ReadabilityShown + 10 * notches);
        }

        /// <summary>
        /// Normalizes the target and ignores it when it equals what is already shown. Otherwise it
        /// records the target as pending, updates the size label at once and restarts the timer.
        /// Steps arriving within 120 ms therefore coalesce: three quick steps up from 110 produce
        /// one request for 140.
        /// </summary>
        void SetReadabilityTarget(int percent)
        {
            if (readability == null || readabilityApply == null) return;
            percent = ReadabilityPreference.Normalize(percent);
            if (percent == ReadabilityShown) return;
            readabilityTarget = percent;
            readabilityPending = true;
            ShowReadabilitySize();
            readabilityApply.Stop();
            readabilityApply.Start();
        }

        /// <summary>
        /// Runs once per burst, because the timer is stopped first. When the pending target equals
        /// the applied percent, only the label is refreshed, since it was showing the pending
        /// value. Otherwise the target is requested from the controller.
        /// </summary>
        void ApplyPendingReadability()
        {
            if (readabilityApply != null) readabilityApply.Stop();
            if (!readabilityPending || readability == null) return;
            int percent = TakeReadabilityTarget();
            if (percent == readability.Percent)
            {
                ShowReadabilitySize();
                return;
            }
            readability.RequestPercent(percent, true);
        }

        /// <summary>
        /// Re-parents mainTabs into readabilityCanvas inside the auto-scrolling
        /// readabilityViewport. The canvas starts at the client width and at least 560 pixels high.
        /// The method then builds the File, Options and Help menus plus the minus, size, plus and
        /// reset buttons, registers the scaled surfaces with a new ReadabilityController, and
        /// attaches the layout handlers.
        /// </summary>
        void BuildReadability(Panel header)
        {
            // mainTabs and the header are removed first so they can be added back inside the new
            // layout.
            Controls.Remove(mainTabs);
            Controls.Remove(header);
            readabilityHeader = header;
            readabilityViewport = new SteadyScrollPanel { Name = "readabilityViewport", Dock = DockStyle.Fill, AutoScroll = true };
            readabilityCanvas = new Panel
            {
                Name = "readabilityCanvas",
                Location = Point.Empty,
                Size = new Size(this.ClientSize.Width, Math.Max(560, this.ClientSize.Height - 30))
            };
            readabilityCanvas.Controls.Add(mainTabs);
            readabilityViewport.Controls.Add(readabilityCanvas);

            readabilityMenu = new MenuStrip
            {
                Name = "readabilityMenu",
                Dock = DockStyle.Top,
                GripStyle = ToolStripGripStyle.Hidden,
                BackColor = Color.FromArgb(245, 245, 242)
            };
            // Menu texts are left empty here and filled by ApplyReadabilityMenu.
            readabilityFile = new ToolStripMenuItem();
            readabilityExit = new ToolStripMenuItem();
            readabilityExit.Click += (s, args) => Close();
            BuildTrialCompanyMenu();
            BuildBusinessBackupMenu();
            readabilityFile.DropDownItems.Add(readabilityExit);

            readabilityOptions = new ToolStripMenuItem();
            readabilityLarger = new ToolStripMenuItem();
            readabilitySmaller = new ToolStripMenuItem();
            readabilityReset = new ToolStripMenuItem();
            readabilityPlan = new ToolStripMenuItem();
            readabilityLarger.Click += (s, args) => ChangeReadability(10);
            readabilitySmaller.Click += (s, args) => ChangeReadability(-10);
            readabilityReset.Click += (s, args) => ResetReadability();
            readabilityPlan.Click += (s, args) => ShowPlanFeatures();
            readabilityOptions.DropDownItems.AddRange(new ToolStripItem[] { readabilityLarger, readabilitySmaller, readabilityReset, new ToolStripSeparator(), readabilityPlan });
            BuildFinderTipsMenu();

            readabilityHelp = new ToolStripMenuItem();
            readabilityGuide = new ToolStripMenuItem();
            readabilityAbout = new ToolStripMenuItem();
            readabilityGuide.Click += (s, args) => ShowReadabilityHelp(false);
            readabilityAbout.Click += (s, args) => ShowReadabilityHelp(true);
            readabilityHelp.DropDownItems.AddRange(new ToolStripItem[] { readabilityGuide, readabilityAbout });
            BuildSupportHelp();

            readabilityMinus = new ToolStripButton { Name = "readabilityMinus", Text = "−", DisplayStyle = ToolStripItemDisplayStyle.Text, AutoSize = false, Width = 34 };
            readabilityPlus = new ToolStripButton { Name = "readabilityPlus", Text = "+", DisplayStyle = ToolStripItemDisplayStyle.Text, AutoSize = false, Width = 34 };
            readabilitySize = new ToolStripLabel { Name = "readabilitySize" };
            readabilityResetButton = new ToolStripButton { Name = "readabilityReset", DisplayStyle = ToolStripItemDisplayStyle.Text };
            readabilityMinus.Click += (s, args) => ChangeReadability(-10);
            readabilityPlus.Click += (s, args) => ChangeReadability(10);
            readabilityResetButton.Click += (s, args) => ResetReadability();
            readabilityMenu.Items.AddRange(new ToolStripItem[] { readabilityFile, readabilityOptions, readabilityHelp, new ToolStripSeparator(), readabilityMinus, readabilitySize, readabilityPlus, readabilityResetButton });

            // The Fill viewport is added before the docked navigation, header and menu. WinForms
            // docks later-added controls first, so those take their edges before the viewport
            // fills what remains.
            Controls.Add(readabilityViewport);
            Controls.Add(BuildWorkspaceNavigation());
            Controls.Add(header);
            Controls.Add(readabilityMenu);
            MainMenuStrip = readabilityMenu;

            readability = new ReadabilityController(this);
            readability.AddSurface(readabilityCanvas);
            readability.AddSurface(header);
            readability.AddSurface(readabilityMenu);
            readability.AddSurface(workspaceBar);
            // Scroll is reset when the applied percent differs from the last laid-out one or
            // readabilityLanguage is set. readabilityBatch stays true only while menu texts are
            // rewritten, and the finally block clears it even if that throws. Canvas and module
            // layout follow, at the new scale.
            readability.Changed += (s, args) =>
            {
                if (readability.Percent != readabilityLaidOut || readabilityLanguage)
                    ResetReadableScroll();
                readabilityLaidOut = readability.Percent;
                readabilityBatch = true;
                try
                {
                    ApplyReadabilityMenu();
                }
                finally
                {
                    readabilityBatch = false;
                }
                LayoutReadableCanvas();
                LayoutReadableModules();
            };
            readability.PageRestyled += (s, args) => LayoutReadableModules();
            readabilityViewport.Resize += (s, args) => LayoutReadableCanvas();
            // A tab change relayouts only when the newly selected page needs a different canvas
            // width.
            mainTabs.SelectedIndexChanged += (s, args) => ReadableNeedChanged(mainTabs.SelectedTab);
            // The fairs page's room and results placement are recomputed when that page is
            // selected and whenever its inner tabs, results or advanced filters change visibility.
            mainTabs.SelectedIndexChanged += (s, args) =>
            {
                if (mainTabs.SelectedTab == pgFairs)
                {
                    FitFairExhibitorsRoom();
                    PlaceFairResults();
                }
            };
            if (fairWorkspaceTabs != null)
            {
                fairWorkspaceTabs.SelectedIndexChanged += (s, args) =>
                {
                    FitFairExhibitorsRoom();
                    PlaceFairResults();
                };
            }
            if (fairResults != null)
            {
                fairResults.VisibleChanged += (s, args) =>
                {
                    if (fairResults.Visible)
                    {
                        FitFairExhibitorsRoom();
                        PlaceFairResults();
                    }
                };
            }
            if (fairAdvancedFilters != null)
            {
                fairAdvancedFilters.VisibleChanged += (s, args) =>
                {
                    FitFairExhibitorsRoom();
                    PlaceFairResults();
                };
            }
            SplitContainer fairSplit = FairResultSplit;
            if (fairSplit != null)
                fairSplit.SplitterMoving += (s, args) => fairSplitByUser = true;
            hint1.TextChanged += (s, args) => FitReadablePartHint();
            hint1.SizeChanged += (s, args) => FitReadablePartHint();
            Shown += (s, args) =>
            {
                LayoutReadableCanvas();
                LayoutReadableModules();
            };
            FormClosed += (s, args) =>
            {
                if (textAccess != null) textAccess.Dispose();
                if (readability != null) readability.Dispose();
            };
            // Re-applies the current percent once every surface and handler above is in place.
            readability.SetPercent(readability.Percent, false);
            textAccess = new TextAccessController(this);
            MarkContentLabels();
            // The input hook is built last because its callbacks use readability and the timer.
            BuildReadabilityInput();
        }

        /// <summary>
        /// Starts from the shown value, including a pending step, and cancels that step. A button
        /// click after wheel steps therefore continues from what the label shows instead of adding
        /// to an older value.
        /// </summary>
        void ChangeReadability(int change)
        {
            if (readability != null)
                readability.RequestPercent(TakeReadabilityTarget() + change, true);
        }

        /// <summary>
        /// Drops any pending step, then requests 110, the same value the reset menu text shows.
        /// </summary>
        void ResetReadability()
        {
            if (readability == null) return;
            TakeReadabilityTarget();
            readability.RequestPercent(110, true);
        }

        float ReadabilityScale
        {
            // 1 until the controller exists, otherwise the applied percent divided by 100, e.g.
            // 125 gives 1.25.
            get { return readability != null ? readability.Percent / 100f : 1f; }
        }

        Font ReadableDisplayFont(string family, float points, FontStyle style)
        {
            // When L.Cur is 4, UiFont() is used in place of the requested family. In every case
            // the point size is multiplied by the current scale.
            return new Font(L.Cur == 4 ? UiFont() : family, points * ReadabilityScale, style);
        }

        /// <summary>
        /// Rewrites all menu texts, tooltips and accessible names in the current language, then
        /// refreshes the size label and related menus. It returns early until the controller
        /// exists.
        /// </summary>
        void ApplyReadabilityMenu()
        {
            if (readability == null) return;
            trialCompanyMenu.Text = TrialSampleText.T("open");
            ApplyBusinessBackupLanguage();
            readabilityFile.Text = ReadabilityText.File;
            readabilityExit.Text = ReadabilityText.Exit;
            readabilityOptions.Text = ReadabilityText.Options;
            readabilityLarger.Text = ReadabilityText.Larger;
            readabilitySmaller.Text = ReadabilityText.Smaller;
            readabilityLarger.ShortcutKeyDisplayString = ReadabilityText.KeyLarger;
            readabilitySmaller.ShortcutKeyDisplayString = ReadabilityText.KeySmaller;
            readabilityReset.ShortcutKeyDisplayString = ReadabilityText.KeyReset;
            ApplyFinderTipsLanguage();
            readabilityReset.Text = ReadabilityText.Reset + " (110%)";
            // A single "&" in a menu item marks a mnemonic, so texts that may contain one are
            // doubled to "&&" to display it literally.
            readabilityPlan.Text = PlanText("Plan & features", "Offre et fonctions", "Plan y funciones", "Tarif und Funktionen", "套餐与功能").Replace("&", "&&");
            ApplySupportHelpLanguage();
            readabilityHelp.Text = ReadabilityText.Help;
            readabilityGuide.Text = ReadabilityText.Guide.Replace("&", "&&");
            readabilityAbout.Text = ReadabilityText.About.Replace("&", "&&");
            readabilityMinus.ToolTipText = ReadabilityText.SmallerTip;
            readabilityMinus.AccessibleName = ReadabilityText.Smaller;
            readabilityPlus.ToolTipText = ReadabilityText.LargerTip;
            readabilityPlus.AccessibleName = ReadabilityText.Larger;
            ShowReadabilitySize();
            readabilityResetButton.Text = ReadabilityText.Reset;
            readabilityResetButton.ToolTipText = ReadabilityText.ResetTip;
            readabilityResetButton.AccessibleName = ReadabilityText.Reset;
            ApplyDesktopAppearanceMenu();
            RefreshCompanySetupAccess();
        }

        /// <summary>
        /// Shows the visible percent, pending or applied, and enables the buttons by range. Smaller
        /// is enabled above 100 and Larger below 150: at 100 the minus button is disabled, at 150
        /// the plus button is.
        /// </summary>
        void ShowReadabilitySize()
        {
            int percent = ReadabilityShown;
            readabilityMinus.Enabled = readabilitySmaller.Enabled = percent > 100;
            readabilityPlus.Enabled = readabilityLarger.Enabled = percent < 150;
            readabilitySize.Text = ReadabilityText.Size + " " + percent + "%";
        }

        /// <summary>
        /// Relayouts the canvas only for the selected page, only outside an active layout pass, and
        /// only when the width it needs differs from readableNeedUsed, the width last laid out.
        /// </summary>
        void ReadableNeedChanged(TabPage page)
        {
            if (readability == null || readabilityViewport == null || mainTabs == null || page == null
                || page != mainTabs.SelectedTab || readabilityLayout)
                return;
            if (ReadableNeededWidth(readability.Percent / 100f) != readableNeedUsed)
                LayoutReadableCanvas();
        }

        /// <summary>
        /// Returns the canvas width the selected page needs at a scale, or 0 with no page or on
        /// pgFinder. The tab frame is measured as the tab control width minus its display width,
        /// and only when the handle exists, the control is wider than 50, and a HoldTabs has no
        /// PageArea. It is cached only within 0 to 40, so an implausible reading keeps the previous
        /// frame.
        /// </summary>
        int ReadableNeededWidth(float scale)
        {
            if (mainTabs == null) return 0;
            TabPage page = mainTabs.SelectedTab;
            if (page == null || page == pgFinder) return 0;
            var holdTabs = mainTabs as HoldTabs;
            if (mainTabs.IsHandleCreated && mainTabs.Width > 50 && (holdTabs == null || !holdTabs.PageArea.HasValue))
            {
                int frame = mainTabs.Width - mainTabs.DisplayRectangle.Width;
                if (frame >= 0 && frame <= 40) readableTabFrame = frame;
            }
            // Rounds to a whole percent so float error does not shift the result, since 1.1f × 100
            // may not be exactly 110.
            int percent = (int)Math.Round((double)(scale * 100f));
            // Integer ceiling of the legacy width at that percent plus the frame. For example,
            // legacy width 1003 at 115 gives (115345 + 99) / 100 = 1154, then the frame is added.
            return (ReadableLegacyWidth * percent + 99) / 100 + readableTabFrame;
        }
    }
}
