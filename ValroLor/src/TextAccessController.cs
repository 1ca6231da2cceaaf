/*
 * Gives the owner form, and every form in its owner chain, read and copy access to the text its
 * controls show. Bind walks each control tree once and records a Binding per control. It hooks
 * events that keep hover tooltips current, adds a copy/view context menu to list-like, button and
 * plain label controls, and turns selected ListView rows into owner-drawn cells. An application
 * message filter adds header tooltips for ListViews and the Ctrl+C and Ctrl+Shift+C keys.
 * Full-text viewer windows and the single label-selection overlay are tracked so that changes to
 * their source close them. Static weak tables carry per-instance marks and help texts, and Dispose
 * undoes every hook the constructor and Bind installed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace ValroLor {
    /// <summary>
    /// Installs itself with Application.AddMessageFilter and Application.Idle in the constructor,
    /// so it must be disposed to stop seeing the thread's messages and idle ticks.
    /// </summary>
    public sealed class TextAccessController : IDisposable, IMessageFilter {
        /// <summary>
        /// One record per bound control, created in Bind and dropped in Unbind, holding what Unbind
        /// must restore and what handlers share between events.
        /// </summary>
        private sealed class Binding {
            public Control Control;
            /// <summary>
            /// The strip AddMenu created; null when the control had its own menu or is not a type
            /// that gets one.
            /// </summary>
            public ContextMenuStrip Menu;
            /// <summary>
            /// MenuPoint and MenuMouse hold the last right-button press, so the menu's Opening
            /// handler can read the item under that point instead of the current selection.
            /// </summary>
            public Point MenuPoint;
            public bool MenuMouse;
            /// <summary>
            /// True only when Bind switched the list to owner draw, so Unbind turns it back off and
            /// removes the draw handlers.
            /// </summary>
            public bool DrawList;
            /// <summary>
            /// The list's ShowItemToolTips value before Bind cleared it; Unbind puts it back.
            /// </summary>
            public bool WasItemTips;
            /// <summary>
            /// Set while a grid cell is being edited and the controller's menu has been taken off
            /// the grid.
            /// </summary>
            public bool MenuSuppressed;
            /// <summary>
            /// Last string handed to the shared tooltip; null means none has been set since the
            /// last clear, which makes the next SetTip call go through even for "".
            /// </summary>
            public string LastTip;
        }
        /// <summary>
        /// An open full-text window, with its source, its reader and the value it showed; Idle
        /// re-reads and closes the window once the text differs or the source becomes unreadable.
        /// </summary>
        private sealed class Viewer { public Control Source; public Func<string> Read; public string Value; public Form Form; }
        /// <summary>
        /// A mutable box, so SetHelp can change text for a target already in the weak table, where
        /// Add would throw on a duplicate key.
        /// </summary>
        private sealed class HelpText { public string Text; }
        private readonly Form owner;
        /// <summary>
        /// Shared hover tooltip for all bound controls; ShowAlways lets it appear while the form is
        /// inactive.
        /// </summary>
        private readonly ToolTip tip = new ToolTip { AutoPopDelay = 20000, InitialDelay = 550, ReshowDelay = 150, ShowAlways = true };
        /// <summary>
        /// Separate tooltip shown by hand for ListView column headers, because the headers belong
        /// to a native child window that the shared tip does not track.
        /// </summary>
        private readonly ToolTip headerTip = new ToolTip { ShowAlways = true, UseAnimation = false, UseFading = false };
        /// <summary>
        /// Polls every 150 ms while a header tip is visible, so the tip can be hidden once the
        /// cursor leaves the header.
        /// </summary>
        private readonly Timer headerTipTimer = new Timer { Interval = 150 };
        /// <summary>
        /// Non-null only while a header tip is shown; paired with its text and the TickCount at
        /// which it appeared.
        /// </summary>
        private ListView headerTipList;
        private string headerTipText = "";
        private int headerTipShownAt;
        /// <summary>
        /// Key presence is how every handler decides a control belongs to this controller; a
        /// control is bound at most once.
        /// </summary>
        private readonly Dictionary<Control, Binding> bindings = new Dictionary<Control, Binding>();
        private readonly List<Viewer> viewers = new List<Viewer>();
        /// <summary>
        /// At most one label selection overlay exists; these two fields are set together in
        /// PlaceLabelSelection and cleared together in EndLabelSelection.
        /// </summary>
        private TextBox activeLabelEditor;
        private Label activeLabelSource;
        private bool disposed;
        /// <summary>
        /// Reentrancy guards: discovering stops a nested discovery pass, and endingLabel stops
        /// EndLabelSelection from running again while it disposes the editor.
        /// </summary>
        private bool discovering;
        private bool endingLabel;
        private int lastDiscovery;
        /// <summary>
        /// Horizontal text padding on each side of a selected owner-drawn cell; a 100 px cell draws
        /// its text within 88 px.
        /// </summary>
        private const int CellInset = 6;
        public TextAccessController(Form owner) {
            if (owner == null) throw new ArgumentNullException("owner");
            this.owner = owner;
            // Starting 250 ms behind makes the first Idle pass clear the throttle and discover
            // owned forms at once.
            lastDiscovery = Environment.TickCount - 250;
            headerTipTimer.Tick += HeaderTipTick;
            // The owner is bound before the filter and Idle hook start, so the first messages
            // already find its controls in bindings.
            Bind(owner);
            Application.AddMessageFilter(this);
            Application.Idle += Idle;
        }
        /// <summary>
        /// The selection overlay is created with this name; matching it keeps the overlay out of
        /// Bind and out of the keyboard filter.
        /// </summary>
        private static bool InternalControl(Control source) { return source.Name == "textAccessSelection"; }
        /// <summary>
        /// Walks from the control up through its parents and returns true if any of them has a type
        /// whose full name starts with the WebView2 namespace prefix; such controls are never bound
        /// or read.
        /// </summary>
        private static bool PaymentControl(Control source) {
            for (Control cursor = source; cursor != null; cursor = cursor.Parent) {
                string type = cursor.GetType().FullName ?? "";
                if (type.StartsWith("Microsoft.Web.WebView2.", StringComparison.Ordinal)) return true;
            }
            return false;
        }
        /// <summary>
        /// True for a TextBox or MaskedTextBox that masks its input, whether by the system password
        /// character or any non-zero PasswordChar.
        /// </summary>
        private static bool Password(Control source) {
            TextBox box = source as TextBox;
            if (box != null && (box.UseSystemPasswordChar || box.PasswordChar != '\0')) return true;
            MaskedTextBox masked = source as MaskedTextBox;
            return masked != null && (masked.UseSystemPasswordChar || masked.PasswordChar != '\0');
        }
        /// <summary>
        /// Gate used before every read: the control must be on a form, unmasked, not under a
        /// WebView2 control, and the control and every ancestor must be undisposed, visible and
        /// enabled, so text on a hidden tab page reads as unavailable.
        /// </summary>
        private static bool CanRead(Control source) {
            if (source == null || source.IsDisposed || source.FindForm() == null || Password(source) || PaymentControl(source)) return false;
            for (Control cursor = source; cursor != null; cursor = cursor.Parent)
                if (cursor.IsDisposed || !cursor.Visible || !cursor.Enabled) return false;
            return true;
        }
        /// <summary>
        /// Removes mnemonic markers the way a caption displays them: with mnemonic true, "Save
        /// &amp;&amp; &amp;Close" becomes "Save &amp; Close", and a trailing lone '&amp;' is
        /// dropped; with mnemonic false the text is returned unchanged, and null becomes "".
        /// </summary>
        private static string Caption(string value, bool mnemonic) {
            if (!mnemonic || string.IsNullOrEmpty(value)) return value ?? "";
            StringBuilder result = new StringBuilder();
            for (int i = 0; i < value.Length; i++) {
                if (value[i] != '&') { result.Append(value[i]); continue; }
                if (i + 1 < value.Length && value[i + 1] == '&') { result.Append('&'); i++; }
            }
            return result.ToString();
        }
        /// <summary>
        /// Marks a control so UpdateTip always gives it an empty tip; the weak table does not keep
        /// the control alive, and the TryGetValue check makes repeated calls harmless.
        /// </summary>
        public static void NoHoverTip(Control control) {
            if (control == null) return;
            lock (noTips) if (!noTips.TryGetValue(control, out _)) noTips.Add(control, ContentMark);
        }
        internal static bool HasNoHoverTip(Control control) {
            return control != null && noTips.TryGetValue(control, out _);
        }
        // Controls cannot name every derived informational label. A per-form call still cannot prove
        // implementation-created labels and remains explicit at creation; the weak mark follows only
        // the concrete instances that were registered.
        public static T Content<T>(T label) where T : Label {
            if (label != null)
                lock (ContentMark) if (!contentLabels.TryGetValue(label, out _)) contentLabels.Add(label, ContentMark);
            return label;
        }
        /// <summary>
        /// A null array is ignored, and null entries pass through Content unchanged.
        /// </summary>
        public static void MarkContent(params Label[] labels) {
            if (labels == null) return; foreach (Label label in labels) Content(label);
        }
        internal static bool IsContent(Label label) {
            return label != null && contentLabels.TryGetValue(label, out _);
        }
        /// <summary>
        /// A label gets click-to-select only when it was registered as content and also has no
        /// link, image or click behaviour.
        /// </summary>
        private static bool SelectableLabel(Label source) {
            return IsContent(source) && InformationalLabel(source);
        }
        /// <summary>
        /// Handles only InvalidOperationException and ArgumentException, returning true so the
        /// caller swallows them; any other exception returns false and the callers rethrow it. Up
        /// to 50 descriptions are kept in Faults, and only the first five are candidates for the
        /// error log. Any active label selection is ended so a half-built overlay does not linger.
        /// </summary>
        private bool Fault(Exception error) {
            if (!(error is InvalidOperationException || error is ArgumentException)) return false;
            bool first;
            // first is computed before the Add, so it is true for the first five recorded faults
            // only.
            lock (Faults) { first = Faults.Count < 5; if (Faults.Count < 50) Faults.Add(error.ToString()); }
            try { EndLabelSelection(); }
            // Native caret ownership can become stale at exit; the selection wrapper is disposable.
            catch (InvalidOperationException) { } catch (ArgumentException) { }
            if (first && (!Quiet.On || ErrorLog.FolderOverride != null))
                ErrorLog.Write(error, "text display (handled)");
            return true;
        }
        // Weak association for conventional ToolTip mechanisms only. Tooltip and
        // AccessibleDescription properties remain owned by the forms and Microsoft.
        public static void SetHelp(object target, string help) {
            if (target == null) return;
            lock (helpTexts) {
                HelpText existing;
                if (helpTexts.TryGetValue(target, out existing)) existing.Text = help ?? "";
                else helpTexts.Add(target, new HelpText { Text = help ?? "" });
            }
        }
        /// <summary>
        /// Returns "" for a null target or one without help.
        /// </summary>
        internal static string HelpFor(object target) {
            HelpText stored;
            return target != null && helpTexts.TryGetValue(target, out stored) ? stored.Text ?? "" : "";
        }
        /// <summary>
        /// Joins a caption and its help on two lines unless they repeat: ("Name", "Name") gives
        /// "Name", ("", "Full name") gives "Full name", and ("Name", "Full name") gives
        /// "Name\r\nFull name".
        /// </summary>
        private static string WithHelp(string caption, string help) {
            if (string.IsNullOrEmpty(help) || help == caption) return caption ?? "";
            return string.IsNullOrEmpty(caption) ? help : caption + "\r\n" + help;
        }
        /// <summary>
        /// Characters in these ranges count as two columns in WrapTip, and BreakBefore lets a line
        /// break beside them even without a space.
        /// </summary>
        private static bool Wide(char c) {
            return (c >= 0x1100 && c <= 0x115F) || (c >= 0x2E80 && c <= 0xA4CF) ||
                   (c >= 0xAC00 && c <= 0xD7A3) || (c >= 0xF900 && c <= 0xFAFF) ||
                   (c >= 0xFE30 && c <= 0xFE4F) ||
                   (c >= 0xFF00 && c <= 0xFF60) || (c >= 0xFFE0 && c <= 0xFFE6);
        }
        /// <summary>
        /// Decides whether a line may break just before index; the caller always passes index of at
        /// least 1. Whitespace always allows a break, two narrow neighbours never do, so ordinary
        /// words stay whole.
        /// </summary>
        private static bool BreakBefore(string line, int index) {
            char next = line[index], previous = line[index - 1];
            if (char.IsWhiteSpace(next)) return true;
            if (!Wide(next) && !Wide(previous)) return false;
            // Do not strand punctuation or detach which opening punctuation belongs to the following word.
            return "，。、；：！？）】》」』％,.;:!?)]".IndexOf(next) < 0 &&
                   "（【《「『([".IndexOf(previous) < 0 && !char.IsLowSurrogate(next);
        }
        /// <summary>
        /// Text of 100 characters or fewer is returned untouched. Longer text is handled one source
        /// line at a time, and each line is cut into pieces of at most 90 width units, with wide
        /// characters counting 2. Output lines are joined with "\r\n" whatever the input used.
        /// </summary>
        internal static string WrapTip(string value) {
            if (value == null || value.Length <= 100) return value;
            StringBuilder output = new StringBuilder(value.Length + 24);
            bool first = true;
            foreach (string sourceLine in value.Replace("\r\n", "\n").Split('\n')) {
                if (!first) output.Append("\r\n");
                first = false;
                string line = sourceLine;
                while (true) {
                    int width = 0, end = 0;
                    // Counts characters until the next one would push the width past 90; for a
                    // 150-character ASCII line the loop stops at end = 90. A line of wide
                    // characters stops at 45.
                    while (end < line.Length &&
                           (width += Wide(line[end]) ? 2 : 1) <= 90) end++;
                    // The rest fits on one row, so it is appended after the loop.
                    if (end >= line.Length) break;
                    int split = end;
                    // Keep ordinary words indivisible, but do not let a CJK
                    // qualifier/unit crowd its noun out of the lowered tip.
                    for (; split > end / 2 && !BreakBefore(line, split); split--) { }
                    // No break point was found in the back half, so the row is cut hard at the
                    // width limit.
                    if (split <= end / 2) {
                        split = end;
                        // If the cut would fall between the halves of a surrogate pair, it moves
                        // one place back so the pair stays together.
                        if (char.IsLowSurrogate(line[split])) split--;
                    }
                    // Whitespace around the break is trimmed, so the space that allowed the break
                    // appears at neither end of the two rows.
                    output.Append(line.Substring(0, split).TrimEnd()).Append("\r\n");
                    line = line.Substring(split).TrimStart();
                }
                output.Append(line);
            }
            return output.ToString();
        }
        /// <summary>
        /// A label counts as purely informational only when it is not a LinkLabel, shows no image,
        /// has no handler on any event whose key name contains "click", and does not override
        /// OnClick below Control or Label. Handlers are found by reading Component's non-public
        /// Events list and every static object field of Control through reflection. A null label
        /// returns false, and so does a MemberAccessException during reflection.
        /// </summary>
        private static bool InformationalLabel(Label source) {
            if (source == null || source is LinkLabel || source.Image != null || source.ImageList != null) return false;
            try {
                System.ComponentModel.EventHandlerList events = (System.ComponentModel.EventHandlerList)
                    typeof(Component).GetProperty("Events", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(source, null);
                foreach (System.Reflection.FieldInfo field in typeof(Control).GetFields(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)) {
                    if (field.FieldType == typeof(object) && field.Name.IndexOf("click", StringComparison.OrdinalIgnoreCase) >= 0 &&
                        events[field.GetValue(null)] != null) return false;
                }
                // Also preserve any inherited override; subscriptions are not the only way a label can act.
                System.Reflection.MethodInfo method = source.GetType().GetMethod("OnClick", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                // GetMethod returns the most derived OnClick, so a declaring type of Label or
                // Control means no subclass overrides it.
                return method == null || method.DeclaringType == typeof(Label) || method.DeclaringType == typeof(Control);
            } catch (MemberAccessException) { return false; }
        }
        /// <summary>
        /// Returns the text the control shows: labels and buttons follow their own UseMnemonic
        /// setting, a tab control gives its selected tab's caption (always with mnemonics removed),
        /// and any other control gives Text. Unreadable controls give "".
        /// </summary>
        private static string FullValue(Control source) {
            if (!CanRead(source)) return "";
            Label label = source as Label;
            if (label != null) return Caption(label.Text, label.UseMnemonic);
            ButtonBase button = source as ButtonBase;
            if (button != null) return Caption(button.Text, button.UseMnemonic);
            TabControl tabs = source as TabControl;
            if (tabs != null) return tabs.SelectedTab == null ? "" : Caption(tabs.SelectedTab.Text, true);
            return source.Text ?? "";
        }
        /// <summary>
        /// Visible column indices in on-screen order: with column 0 (width 80, display 1), column 1
        /// (width 0) and column 2 (width 50, display 0), the result is [2, 0].
        /// </summary>
        private static int[] VisibleListColumns(ListView list) {
            // A zero-width header is the native control's presentation switch;
            // exporting its row-end index adds the blank trailing column users see.
            return list.Columns.Cast<ColumnHeader>().Where(c => c.Width > 0).OrderBy(c => c.DisplayIndex).ThenBy(c => c.Index).Select(c => c.Index).ToArray();
        }
        /// <summary>
        /// An out-of-range index gives ""; outside Details view, or with no columns, the row is the
        /// item text. Otherwise the visible sub-item texts are tab-separated, and a missing
        /// sub-item becomes "".
        /// </summary>
        private static string ListRow(ListView list, int index) {
            if (index < 0 || index >= list.Items.Count) return "";
            ListViewItem row = list.Items[index];
            if (list.View != View.Details || list.Columns.Count == 0) return row.Text ?? "";
            return string.Join("\t", VisibleListColumns(list).Select(i => i < row.SubItems.Count ? row.SubItems[i].Text : "").ToArray());
        }
        /// <summary>
        /// Uses the formatted display value; a hidden cell, a header row index below zero, or the
        /// new-row placeholder gives "".
        /// </summary>
        private static string GridValue(DataGridViewCell cell) {
            return cell != null && cell.Visible && cell.RowIndex >= 0 && !cell.OwningRow.IsNewRow ?
                Convert.ToString(cell.FormattedValue) ?? "" : "";
        }
        /// <summary>
        /// Returns the current selection as text: a text box's selected text, list rows joined with
        /// "\r\n", or grid cells tab-separated within a row. A control without a selection concept
        /// gives its full value.
        /// </summary>
        internal static string SelectedValues(Control source, bool wholeRow) {
            if (!CanRead(source)) return "";
            TextBoxBase box = source as TextBoxBase;
            if (box != null) return box.SelectedText ?? "";
            ListView list = source as ListView;
            if (list != null) {
                List<string> rows = new List<string>();
                // Rows come out in SelectedIndices order.
                foreach (int i in list.SelectedIndices) rows.Add(ListRow(list, i));
                return string.Join("\r\n", rows.ToArray());
            }
            ListBox listBox = source as ListBox;
            if (listBox != null) return string.Join("\r\n", listBox.SelectedIndices.Cast<int>().Select(i => listBox.GetItemText(listBox.Items[i])).ToArray());
            DataGridView grid = source as DataGridView;
            if (grid != null) {
                TextBoxBase editor = grid.EditingControl as TextBoxBase;
                // While a grid cell is edited in a text editor, only the editor's own selection is
                // returned, and "" if that editor masks its input.
                if (grid.IsCurrentCellInEditMode && editor != null) return Password(editor) ? "" : editor.SelectedText ?? "";
                DataGridViewCell[] cells = grid.SelectedCells.Cast<DataGridViewCell>()
                    .Where(c => c.Visible && c.RowIndex >= 0 && !c.OwningRow.IsNewRow).ToArray();
                // With wholeRow, each row holding any selected cell is written out in full across
                // all visible columns in display order, rows ascending. Cells selected in rows 3
                // and 1 give row 1 on the first line and row 3 on the second.
                if (wholeRow) return string.Join("\r\n", cells.Select(c => c.RowIndex).Distinct().OrderBy(i => i).Select(i =>
                    string.Join("\t", grid.Columns.Cast<DataGridViewColumn>().Where(c => c.Visible).OrderBy(c => c.DisplayIndex)
                        .Select(c => GridValue(grid.Rows[i].Cells[c.Index])).ToArray())).ToArray());
                // Without wholeRow, only the selected cells appear, grouped per row and ordered by
                // column display index, so rows with different selections produce lines of
                // different lengths.
                return string.Join("\r\n", cells.GroupBy(c => c.RowIndex).OrderBy(g => g.Key).Select(g =>
                    string.Join("\t", g.OrderBy(c => c.OwningColumn.DisplayIndex).Select(GridValue).ToArray())).ToArray());
            }
            return FullValue(source);
        }
        /// <summary>
        /// True when the form is the owner or is reached from it through the Owner chain; a null
        /// form gives false.
        /// </summary>
        private bool Owned(Form form) {
            for (Form cursor = form; cursor != null; cursor = cursor.Owner) if (cursor == owner) return true;
            return false;
        }
        /// <summary>
        /// Binds a control and then its current children recursively. Disposed controls, the
        /// selection overlay, controls under WebView2 and controls already bound are skipped, which
        /// also stops a subtree from being hooked twice.
        /// </summary>
        private void Bind(Control source) {
            if (disposed || source == null || source.IsDisposed || InternalControl(source) || PaymentControl(source) || bindings.ContainsKey(source)) return;
            // Instantiated applications may have a currently selected catalogue
            // language whose direction changed after their form resources were
            // frozen.
            AdditionalUiLanguages.ApplyDirection(source);
            // The Binding is registered before any handler is attached, so events raised during
            // the rest of Bind already find it.
            Binding binding = new Binding { Control = source };
            bindings.Add(source, binding);
            source.ControlAdded += Added;
            source.Disposed += Removed;
            source.TextChanged += Changed;
            source.FontChanged += Changed;
            source.SizeChanged += Changed;
            source.LocationChanged += Placed;
            source.ParentChanged += Changed;
            source.VisibleChanged += Changed;
            source.EnabledChanged += Changed;
            source.MouseEnter += Enter;
            source.MouseMove += Moved;
            source.MouseDown += Down;
            BrandSelection.Attach(source);
            DataGridView gridBranding = source as DataGridView;
            // Grid cell tooltips are switched on for every bound grid.
            if (gridBranding != null) { BrandSelection.AttachGrid(gridBranding); gridBranding.ShowCellToolTips = true; }
            // An explanatory tab should not simultaneously repeat its visible title in a tooltip.
            TabControl tabs = source as TabControl;
            if (tabs != null) tabs.ShowToolTips = !(tabs is HoldTabs last) || !last.HideVisibleCaptionTips;
            // Text-only item tips are hit-tested. Reserve the control's per-item balloon for this controller.
            ListView list = source as ListView;
            if (list != null) {
                // The list's own item tooltips are saved for Unbind and then turned off, because
                // UpdateTip supplies hit-tested item text instead.
                binding.WasItemTips = list.ShowItemToolTips;
                list.ShowItemToolTips = false;
                // Owner draw is taken over only for plain Details lists without checkboxes or
                // image lists, because CellDraw paints text alone.
                if (!list.OwnerDraw && list.View == View.Details && !list.CheckBoxes && list.SmallImageList == null && list.LargeImageList == null) {
                    binding.DrawList = true; list.OwnerDraw = true;
                    list.DrawColumnHeader += HeaderDraw;
                    list.DrawItem += ItemDraw;
                    list.DrawSubItem += CellDraw;
                }
            }
            // Selection is available anywhere, but a menu on every transient
            // layout helper or warning line makes Save/Close notices noisy.
            if (InformationalLabel(source as Label) || source is ListView || source is ListBox || source is DataGridView || source is ButtonBase) {
                // A control that already has a ContextMenuStrip keeps it, and gets no controller
                // menu.
                if (source.ContextMenuStrip == null) AddMenu(binding);
            }
            // Children are copied first, so the loop is not disturbed if the collection changes
            // while a child is being bound.
            foreach (Control child in source.Controls.Cast<Control>().ToArray()) Bind(child);
        }
        /// <summary>
        /// A newly added child, and the subtree under it, is bound as soon as it arrives.
        /// </summary>
        private void Added(object sender, ControlEventArgs args) {
            try { Bind(args.Control); } catch (Exception error) { if (!Fault(error)) throw; }
        }
        private void Removed(object sender, EventArgs args) {
            Control source = (Control)sender;
            // InvalidateSource may ask the viewer to Close(), and that path cannot observe sender's
            // parent. Removing the binding before damage control hid exactly the disposed tree it found.
            try { InvalidateSource(source); } catch (Exception error) { if (!Fault(error)) throw; }
            // Unbind then removes every hook that Bind attached to the disposed control.
            try { Unbind(source); } catch (Exception error) { if (!Fault(error)) throw; }
        }
        /// <summary>
        /// A change to text, font, size, parent, visibility or enabled state makes the current tip
        /// stale, and may invalidate viewers or the label selection that read this control.
        /// </summary>
        private void Changed(object sender, EventArgs args) {
            try {
                Control source = (Control)sender;
                // Contains covers a header tip shown on a list inside the changed container.
                if (headerTipList != null && (source == headerTipList || source.Contains(headerTipList))) HideHeaderTip();
                InvalidateSource(source); ClearTip(source);
            } catch (Exception error) { if (!Fault(error)) throw; }
        }
        /// <summary>
        /// A move only clears tips; unlike Changed it leaves viewers and the label selection open.
        /// </summary>
        private void Placed(object sender, EventArgs args) {
            try {
                Control source = (Control)sender;
                if (headerTipList != null && (source == headerTipList || source.Contains(headerTipList))) HideHeaderTip();
                ClearTip(source);
            } catch (Exception error) { if (!Fault(error)) throw; }
        }
        /// <summary>
        /// The tooltip is reset only when one was set; LastTip goes back to null, so the next
        /// SetTip call is not skipped.
        /// </summary>
        private void ClearTip(Control source) {
            Binding binding;
            if (bindings.TryGetValue(source, out binding)) { if (binding.LastTip != null) tip.SetToolTip(source, ""); binding.LastTip = null; }
        }
        /// <summary>
        /// Ends the label selection when the change touches the selected label or that label can no
        /// longer be read. Then closes every viewer whose source is this control, lies inside it,
        /// or has become unreadable. The viewer list is copied because closing a window removes its
        /// entry through FormClosed.
        /// </summary>
        private void InvalidateSource(Control source) {
            if (activeLabelSource != null && (source == activeLabelSource || source.Contains(activeLabelSource) || !CanRead(activeLabelSource)))
                EndLabelSelection();
            foreach (Viewer viewer in viewers.ToArray()) if (viewer.Source == source || source.Contains(viewer.Source) || !CanRead(viewer.Source)) viewer.Form.Close();
        }
        /// <summary>
        /// Point.Empty with mouse false asks for the control-wide value, not a hit-tested item.
        /// </summary>
        private void Enter(object sender, EventArgs args) {
            try { UpdateTip((Control)sender, Point.Empty, false); } catch (Exception error) { if (!Fault(error)) throw; }
        }
        private void Moved(object sender, MouseEventArgs args) {
            try { UpdateTip((Control)sender, args.Location, true); } catch (Exception error) { if (!Fault(error)) throw; }
        }
        /// <summary>
        /// A right press stores the point for the next menu opening; a left press on a selectable
        /// label puts the selection overlay over it at the press point.
        /// </summary>
        private void Down(object sender, MouseEventArgs args) {
            try {
                Control source = (Control)sender; Binding binding;
                if (!bindings.TryGetValue(source, out binding)) return;
                if (args.Button == MouseButtons.Right) { binding.MenuPoint = args.Location; binding.MenuMouse = true; }
                Label label = source as Label;
                if (args.Button == MouseButtons.Left && SelectableLabel(label)) BeginLabelSelection(label, args.Location);
            } catch (Exception error) { if (!Fault(error)) throw; }
        }
        /// <summary>
        /// Skips the call when the value is unchanged, so repeated MouseMove events with the same
        /// text do not reset the tooltip again.
        /// </summary>
        private void SetTip(Control source, string value) {
            Binding binding;
            if (!bindings.TryGetValue(source, out binding) || binding.LastTip == value) return;
            binding.LastTip = value;
            tip.SetToolTip(source, WrapTip(value));
        }
        /// <summary>
        /// Starts from the control's full value and, for lists, grids, tab controls and tool
        /// strips, replaces it with the text of the part under the cursor. locationSpecific marks a
        /// value that describes that part, so control-level help is not appended. An empty result
        /// clears the tip.
        /// </summary>
        private void UpdateTip(Control source, Point point, bool mouse) {
            if (!CanRead(source) || HasNoHoverTip(source)) { SetTip(source, ""); return; }
            string value = FullValue(source); bool locationSpecific = false;
            ListView list = source as ListView;
            if (list != null) {
                if (mouse) {
                    ListViewHitTestInfo hit = list.HitTest(point);
                    // Over an item the tip is the sub-item or item text; off all items it is the
                    // column header text, if the cursor is on a header.
                    value = hit.Item == null ? HeaderTip(list, point) : hit.SubItem == null ? hit.Item.Text : hit.SubItem.Text;
                    // An item under the cursor counts as specific even when its text is empty, so
                    // a blank cell shows no tip instead of the list's help.
                    locationSpecific = hit.Item != null || value.Length > 0;
                    // The item's own ToolTipText is added on a second line when it differs from
                    // the text already shown.
                    if (hit.Item != null && !string.IsNullOrEmpty(hit.Item.ToolTipText) && hit.Item.ToolTipText != value) value += "\r\n" + hit.Item.ToolTipText;
                }
            }
            DataGridView grid = source as DataGridView;
            if (grid != null) {
                if (mouse) {
                    DataGridView.HitTestInfo hit = grid.HitTest(point.X, point.Y);
                    // A cell gives its formatted value, a column header (row index -1) gives the
                    // header text plus any help for that column, and any other area gives "".
                    value = hit.RowIndex >= 0 && hit.ColumnIndex >= 0 ? GridValue(grid.Rows[hit.RowIndex].Cells[hit.ColumnIndex]) :
                        hit.ColumnIndex >= 0 ? WithHelp(grid.Columns[hit.ColumnIndex].HeaderText, HelpFor(grid.Columns[hit.ColumnIndex])) : "";
                    locationSpecific = hit.RowIndex >= 0 || hit.ColumnIndex >= 0;
                }
            }
            TabControl tabs = source as TabControl;
            if (tabs != null) {
                HoldTabs captionTabs = tabs as HoldTabs;
                bool hideVisibleTitle = captionTabs != null && captionTabs.HideVisibleCaptionTips;
                // For HoldTabs with HideVisibleCaptionTips, the value starts empty and the tab is
                // found even on MouseEnter by reading the cursor position, so the page area itself
                // never shows the tab caption.
                if (hideVisibleTitle) { locationSpecific = true; value = ""; if (!mouse) point = tabs.PointToClient(Cursor.Position); }
                if (mouse || hideVisibleTitle) for (int i = 0; i < tabs.TabCount; i++) { Rectangle rectangle = tabs.GetTabRect(i);
                    if (rectangle.Contains(point)) {
                        TabPage page = tabs.TabPages[i]; string caption = Caption(page.Text, true); value = WithHelp(caption, HelpFor(page));
                        // The page's ToolTipText is added only when it repeats neither the caption
                        // nor the text built so far.
                        if (!string.IsNullOrEmpty(page.ToolTipText) && page.ToolTipText != caption && page.ToolTipText != value) value = WithHelp(value, page.ToolTipText);
                        // A tooltip that only repeats a fully visible title is dropped.
                        if (hideVisibleTitle && value == caption && tabs.ClientRectangle.Contains(rectangle)) {
                            // Text room inside the tab: in fixed size mode the horizontal padding
                            // is removed from both sides, so a 100 px tab with Padding.X of 6
                            // leaves 88 px, and a 16 px image then leaves 68 px. If the caption
                            // measures within that room, the tip is dropped.
                            int available = tabs.SizeMode == TabSizeMode.Fixed ? rectangle.Width - tabs.Padding.X * 2 : rectangle.Width;
                            if (tabs.ImageList != null && (page.ImageIndex >= 0 || page.ImageKey != "")) available -= tabs.ImageList.ImageSize.Width + 4;
                            if (TextRenderer.MeasureText(caption, tabs.Font, Size.Empty,
                                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width <= available)
                                value = "";
                        }
                        locationSpecific = true;
                        break;
                    }
                }
            }
            ToolStrip toolStrip = source as ToolStrip;
            if (toolStrip != null) {
                if (mouse) {
                    // A tool strip gives the caption of the item under the cursor plus its
                    // ToolTipText when that differs; empty strip areas give "".
                    ToolStripItem item = toolStrip.GetItemAt(point);
                    value = item == null ? "" : Caption(item.Text, true);
                    locationSpecific = item != null;
                    if (item != null && !string.IsNullOrEmpty(item.ToolTipText) && item.ToolTipText != value) value += "\r\n" + item.ToolTipText;
                }
            }
            // Help registered for the control is appended only to control-wide values.
            if (!locationSpecific) value = WithHelp(value, HelpFor(source));
            SetTip(source, value);
        }
        /// <summary>
        /// Works only for a list in Details view that has a window handle. It asks the list for a
        /// handle, which the code uses as the header window, and requires the cursor to lie in that
        /// window's screen rectangle. It then converts the point to header coordinates and asks the
        /// header for the rectangle of each column with width above zero, by column index. The
        /// first column whose rectangle contains the point is returned.
        /// </summary>
        private static ColumnHeader HeaderAt(ListView list, Point point) {
            if (!list.IsHandleCreated || list.View != View.Details) return null;
            IntPtr header = SendMessage(list.Handle, 0x101F, IntPtr.Zero, IntPtr.Zero);
            NativeRect outer;
            if (header == IntPtr.Zero || !GetWindowRect(header, out outer)) return null;
            Point screen = list.PointToScreen(point);
            if (!Rectangle.FromLTRB(outer.Left, outer.Top, outer.Right, outer.Bottom).Contains(screen)) return null;
            Point headerPoint = new Point(screen.X - outer.Left, screen.Y - outer.Top);
            for (int i = 0; i < list.Columns.Count; i++) {
                NativeRect rect = new NativeRect();
                if (list.Columns[i].Width > 0 &&
                    SendMessage(header, 0x1207, (IntPtr)i, ref rect) != IntPtr.Zero &&
                    Rectangle.FromLTRB(rect.Left, rect.Top, rect.Right, rect.Bottom).Contains(headerPoint)) return list.Columns[i];
            }
            return null;
        }
        /// <summary>
        /// Returns the header caption plus any help registered for that column header, or "" off
        /// the header.
        /// </summary>
        private static string HeaderTip(ListView list, Point point) {
            ColumnHeader header = HeaderAt(list, point);
            return header == null ? "" : WithHelp(header.Text, HelpFor(header));
        }
        /// <summary>
        /// Passes the five language versions, in the order English, French, Spanish, German,
        /// Chinese, to ReadabilityText.P and returns what it gives.
        /// </summary>
        private static string Word(string en, string fr, string es, string de, string zh) { return ReadabilityText.P(en, fr, es, de, zh); }
        /// <summary>
        /// Builds a three-item menu for a binding. Item texts are set on every opening, so they
        /// follow the language in force at that time. The value reader chosen at opening is kept in
        /// a captured variable and reused by the click handlers, so Copy and View act on the item
        /// that was right-clicked even if the selection changes before the click.
        /// </summary>
        private void AddMenu(Binding binding) {
            Control source = binding.Control; ContextMenuStrip strip = new ContextMenuStrip(); binding.Menu = strip;
            ToolStripMenuItem copyValue = new ToolStripMenuItem(); ToolStripMenuItem copyRows = new ToolStripMenuItem(); ToolStripMenuItem view = new ToolStripMenuItem();
            strip.Items.Add(copyValue); strip.Items.Add(copyRows); strip.Items.Add(view);
            Func<string> value = null;
            strip.Opening += delegate(object sender, CancelEventArgs args) {
                try {
                    if (!CanRead(source)) { args.Cancel = true; return; }
                    // MenuMouse is cleared after use, so a later opening without a right press
                    // reads the current selection.
                    value = ValueReader(source, binding.MenuPoint, binding.MenuMouse); binding.MenuMouse = false;
                    string text = SafeRead(value);
                    copyValue.Text = Word("Copy value", "Copier la valeur", "Copiar valor", "Wert kopieren", "复制值");
                    copyRows.Text = Word("Copy selected rows", "Copier les lignes sélectionnées", "Copiar filas seleccionadas", "Ausgewählte Zeilen kopieren", "复制所选行");
                    // The shortcut hint is shown for every control except labels that cannot be
                    // selected.
                    view.Text = Word("View full text", "Afficher le texte complet", "Ver texto completo", "Vollständigen Text anzeigen", "查看完整文字") + (!(source is Label) || SelectableLabel((Label)source) ? "  Ctrl+Shift+C" : "");
                    // Copy and View are disabled when the value is empty; Copy selected rows
                    // appears only on list-like controls, and is enabled only when the whole-row
                    // selection yields text.
                    copyValue.Enabled = view.Enabled = text.Length > 0;
                    copyRows.Visible = source is ListView || source is ListBox || source is DataGridView;
                    copyRows.Enabled = copyRows.Visible && SelectedValues(source, true).Length > 0;
                } catch (Exception error) { if (!Fault(error)) throw; args.Cancel = true; }
            };
            // Readability is checked again at click time, because the control may have been hidden
            // or disabled after the menu opened.
            copyValue.Click += delegate { try { if (CanRead(source)) Copy(SafeRead(value)); } catch (Exception error) { if (!Fault(error)) throw; } };
            copyRows.Click += delegate { try { if (CanRead(source)) Copy(SelectedValues(source, true)); } catch (Exception error) { if (!Fault(error)) throw; } };
            view.Click += delegate { try { ShowFullText(source, value); } catch (Exception error) { if (!Fault(error)) throw; } };
            source.ContextMenuStrip = strip;
            DataGridView grid = source as DataGridView;
            // Grids also get edit hooks that take the menu off while a cell is edited.
            if (grid != null) { grid.CellBeginEdit += GridBeginEdit; grid.CellEndEdit += GridEndEdit; }
        }
        /// <summary>
        /// Takes the controller's menu off the grid only if the grid still uses that exact strip,
        /// and records this in MenuSuppressed so GridEndEdit knows to put it back.
        /// </summary>
        private void GridBeginEdit(object sender, DataGridViewCellCancelEventArgs args) {
            try {
                DataGridView grid = (DataGridView)sender; Binding binding;
                if (bindings.TryGetValue(grid, out binding) && ReferenceEquals(grid.ContextMenuStrip, binding.Menu)) { binding.MenuSuppressed = true; grid.ContextMenuStrip = null; }
            } catch (Exception error) { if (!Fault(error)) throw; }
        }
        /// <summary>
        /// Restores the menu only if it was taken off, and only when no other menu was assigned
        /// during the edit.
        /// </summary>
        private void GridEndEdit(object sender, DataGridViewCellEventArgs args) {
            try {
                DataGridView grid = (DataGridView)sender; Binding binding;
                if (!bindings.TryGetValue(grid, out binding) || !binding.MenuSuppressed) return;
                binding.MenuSuppressed = false; if (grid.ContextMenuStrip == null) grid.ContextMenuStrip = binding.Menu;
            } catch (Exception error) { if (!Fault(error)) throw; }
        }
        /// <summary>
        /// A null reader or null result gives ""; disposal, range and invalid-operation failures
        /// during the read also give "", while any other exception propagates.
        /// </summary>
        private static string SafeRead(Func<string> read) {
            if (read == null) return "";
            try { return read() ?? ""; }
            // LINQ deferred resources and native control edges can become invalid independently of disposal.
            catch (ObjectDisposedException) { return ""; } catch (ArgumentOutOfRangeException) { return ""; } catch (InvalidOperationException) { return ""; }
        }
        /// <summary>
        /// Chooses the target now, from the mouse point or the current selection, and returns a
        /// closure that reads its text later. The closure checks readability and bounds again,
        /// because the control may change before the read.
        /// </summary>
        private static Func<string> ValueReader(Control source, Point point, bool mouse) {
            ListView list = source as ListView;
            if (list != null) {
                int row = -1, column = -1;
                if (mouse) {
                    ListViewHitTestInfo hit = list.HitTest(point);
                    // A hit on an item with no sub-item under the point reads column 0; a mouse
                    // read that misses every item leaves row at -1 and reads "".
                    if (hit.Item != null) { row = hit.Item.Index; column = hit.SubItem == null ? 0 : hit.Item.SubItems.IndexOf(hit.SubItem); }
                } else if (list.SelectedIndices.Count > 0) row = list.SelectedIndices[0];
                return () => {
                    if (!CanRead(list) || row < 0 || row >= list.Items.Count) return "";
                    if (column < 0) return ListRow(list, row);
                    // In Details view a column that no longer exists or has zero width reads as
                    // "".
                    if (list.View == View.Details && (column >= list.Columns.Count || list.Columns[column].Width <= 0)) return "";
                    ListViewItem item = list.Items[row]; return column < item.SubItems.Count ? item.SubItems[column].Text : "";
                };
            }
            DataGridView grid = source as DataGridView;
            if (grid != null) {
                DataGridViewCell cell = grid.CurrentCell;
                if (mouse) { DataGridView.HitTestInfo hit = grid.HitTest(point.X, point.Y);
                    // A mouse read outside any cell leaves no cell, and reads ""; otherwise the
                    // current cell is used.
                    cell = hit.RowIndex >= 0 && hit.ColumnIndex >= 0 ? grid.Rows[hit.RowIndex].Cells[hit.ColumnIndex] : null; }
                DataGridViewCell chosen = cell;
                // The cell must still belong to this grid when read, so a cell removed since then
                // gives "".
                return () => CanRead(grid) && chosen != null && chosen.DataGridView == grid ? GridValue(chosen) : "";
            }
            ListBox box = source as ListBox;
            if (box != null) {
                // IndexFromPoint returns a negative value when no item is under the point, and the
                // closure then gives "".
                int index = mouse ? box.IndexFromPoint(point) : box.SelectedIndex;
                return () => CanRead(box) && index >= 0 && index < box.Items.Count ? box.GetItemText(box.Items[index]) : "";
            }
            // All other controls read their full value at read time, not at menu opening.
            return () => FullValue(source);
        }
        /// <summary>
        /// Empty values are not copied; SetDataObject keeps the data after the application exits
        /// and tries up to 3 times, 50 ms apart. A remaining clipboard failure is ignored.
        /// </summary>
        private static void Copy(string value) {
            if (string.IsNullOrEmpty(value)) return;
            try { Clipboard.SetDataObject(value, true, 3, 50); } catch (ExternalException) { }
        }
        /// <summary>
        /// Replaces any existing selection with a read-only overlay over the label and returns it,
        /// or returns null when the label is not selectable or has no text.
        /// </summary>
        private TextBox BeginLabelSelection(Label source, Point mouse) {
            if (!CanRead(source) || !SelectableLabel(source) ||
                !bindings.ContainsKey(source)) return null;
            EndLabelSelection(); string value = FullValue(source); if (value.Length == 0) return null;
            int usable = source.ClientSize.Height - source.Padding.Vertical;
            int wrapped = TextRenderer.MeasureText(value, source.Font,
                new Size(Math.Max(1, source.ClientSize.Width - source.Padding.Horizontal), 0),
                TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height;
            // OneLineLabel never gets a multiline overlay. Other labels do when the text contains
            // a newline, or when the label is taller than 1.7 font heights and the wrapped text is
            // taller than 1.5. With a 15 px font, 40 px of room and 30 px of wrapped text the
            // overlay is multiline; with 20 px of room it is single line.
            bool multiline = !(source is OneLineLabel) &&
                             (value.IndexOf('\n') >= 0 || usable > source.Font.Height * 1.7 &&
                              wrapped > source.Font.Height * 1.5);
            TextBox editor = null;
            // If placement throws, an editor that was created but not adopted as the active
            // overlay is disposed before rethrowing; an adopted one is left for EndLabelSelection.
            try { return PlaceLabelSelection(source, mouse, value, usable, wrapped, multiline, out editor); }
            catch (Exception) { if (editor != null && !ReferenceEquals(activeLabelEditor, editor)) editor.Dispose(); throw; }
        }
        /// <summary>
        /// Creates a borderless read-only TextBox, named so InternalControl skips it, that copies
        /// the label's font, colours, direction and horizontal alignment, places it inside the
        /// label over the text, focuses it and replays the click into it. A label background that
        /// is not fully opaque is replaced by SystemColors.Control.
        /// </summary>
        private TextBox PlaceLabelSelection(Label source, Point mouse, string value, int room, int wrapped, bool multiline, out TextBox editor) {
            bool forcedSingleLine = source is OneLineLabel;
            ContentAlignment labelAlign = forcedSingleLine ? ContentAlignment.MiddleLeft : source.TextAlign;
            editor = new TextBox { Name = "textAccessSelection", ReadOnly = true, BorderStyle = BorderStyle.None, Multiline = multiline, WordWrap = multiline, TabStop = false, Text = value, Font = source.Font, ForeColor = source.ForeColor, BackColor = source.BackColor.A == 255 ? source.BackColor : SystemColors.Control, RightToLeft = source.RightToLeft, TextAlign =
                labelAlign == ContentAlignment.TopCenter || labelAlign == ContentAlignment.MiddleCenter || labelAlign == ContentAlignment.BottomCenter ? HorizontalAlignment.Center :
                labelAlign == ContentAlignment.TopRight || labelAlign == ContentAlignment.MiddleRight || labelAlign == ContentAlignment.BottomRight ? HorizontalAlignment.Right : HorizontalAlignment.Left };
            source.Controls.Add(editor); editor.Font = source.Font;
            MatchTextInsets(editor, source);
            // The edit control can reserve a few extra pixels above or below the same string. Mirror Label's
            // text inset and alignment, so selection/wrapping change without a visible caption shift.
            bool middle = labelAlign == ContentAlignment.MiddleLeft || labelAlign == ContentAlignment.MiddleCenter || labelAlign == ContentAlignment.MiddleRight;
            bool bottom = labelAlign == ContentAlignment.BottomLeft || labelAlign == ContentAlignment.BottomCenter || labelAlign == ContentAlignment.BottomRight;
            // Autosize Label Height may exceed ClientSize wherever the layout engine chooses to place it.
            int topInset = forcedSingleLine ? 0 : source.Padding.Top;
            int available = forcedSingleLine ? source.ClientSize.Height : room;
            // Multiline overlays take the label's usable height; single-line overlays take their
            // preferred height, capped at the label's client height.
            int editorHeight = multiline ? Math.Max(1, room) : Math.Min(source.ClientSize.Height, editor.PreferredHeight);
            int y = source.Padding.Top;
            if (multiline) {
                // A preferred multiline height can be shorter than the usable label, especially under an
                // explicit small Label.Height. Measure the actual wrapped frame, then give the view all
                // remaining room so capped/bottom-aligned one-line captions do not march over layout.
                int slack = Math.Max(0, room - wrapped);
                if (middle) y += slack / 2; else if (bottom) y += slack;
                editorHeight = Math.Max(1, room - (y - source.Padding.Top));
            }
            else if (middle) y = Math.Max(0, topInset + (available - editorHeight) / 2);
            else if (bottom) y = Math.Max(0, topInset + available - editorHeight);
            // The overlay spans the label's width minus horizontal padding, never less than 1 px
            // in either direction.
            editor.Bounds = new Rectangle(source.Padding.Left, y, Math.Max(1, source.ClientSize.Width - source.Padding.Horizontal), Math.Max(1, editorHeight));
            // The overlay is made active before it gets focus, so a LostFocus raised while
            // focusing can already end it.
            activeLabelSource = source; activeLabelEditor = editor;
            editor.LostFocus += LabelLostFocus; editor.KeyDown += LabelKey;
            BrandSelection.Attach(editor);
            editor.BringToFront();
            editor.Focus();
            // Focusing can raise events that end or replace the selection; in that case null is
            // returned without touching the disposed editor.
            if (editor.IsDisposed || !ReferenceEquals(activeLabelEditor, editor)) return null;
            // The label's text may have changed during focusing, which leaves the overlay showing
            // stale text, so the selection is ended.
            if (!CanRead(source) || FullValue(source) != value) { EndLabelSelection(); return null; }
            int x = Math.Max(0, mouse.X - editor.Left), y2 = Math.Max(0, mouse.Y - editor.Top);
            // Sends the same left-button-down message the filter calls WmLButtonDown to the
            // editor, with the point relative to the editor in the low and high words. A press at
            // (30, 12) on an editor at (2, 4) sends x 28 and y 8, which packs to 0x0008001C.
            SendMessage(editor.Handle, 0x201, (IntPtr)1, (IntPtr)((y2 << 16) | (x & 0xffff)));
            return editor;
        }
        /// <summary>
        /// A NoticeLabel gets zero margins. With compatible text rendering (except on OneLineLabel)
        /// both margins are one sixth of the font size in pixels: a 9 pt font at 96 dpi gives 12
        /// px, so 2. Otherwise the unit is one sixth of the measured height of "A": a height of 15
        /// gives 2.5, so x = 3 and y = ceil(3.75) = 4.
        /// </summary>
        private static void MatchTextInsets(TextBox editor, Label source) {
            // Left (x) and right (y) margins follow the label's own text inset.
            int x = 0;
            int y = 0;
            if (!(source is NoticeLabel)) {
                if (source.UseCompatibleTextRendering && !(source is OneLineLabel)) {
                    float pixels;
                    using (Graphics graphics = source.CreateGraphics()) pixels = source.Font.SizeInPoints * graphics.DpiY / 72f;
                    x = y = (int)Math.Round(pixels / 6f);
                } else {
                    float unit = TextRenderer.MeasureText("A", source.Font, Size.Empty, TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Height / 6f;
                    x = (int)Math.Ceiling(unit);
                    y = (int)Math.Ceiling(unit * 1.5f);
                }
            }
            // Both margins go to the editor's window in one message, with x in the low word and y
            // in the high word.
            SendMessage(editor.Handle, 0xD3, (IntPtr)3, (IntPtr)((y << 16) | (x & 0xffff)));
        }
        /// <summary>
        /// Moving focus away from the overlay removes it.
        /// </summary>
        private void LabelLostFocus(object sender, EventArgs args) {
            try { EndLabelSelection(); } catch (Exception error) { if (!Fault(error)) throw; }
        }
        /// <summary>
        /// Escape removes the overlay. Ctrl+Shift+C opens the viewer for the label; the label is
        /// captured into a local first because ShowFullText ends the selection, which clears
        /// activeLabelSource. The reader delegate reads the label's live text each time.
        /// </summary>
        private void LabelKey(object sender, KeyEventArgs args) {
            try {
                if (args.KeyCode == Keys.Escape) {
                    args.Handled = true; args.SuppressKeyPress = true; EndLabelSelection();
                } else if (args.Control && args.Shift && args.KeyCode == Keys.C && activeLabelSource != null) {
                    Label source = activeLabelSource;
                    args.Handled = true; args.SuppressKeyPress = true;
                    ShowFullText(source, delegate { return FullValue(source); });
                }
            } catch (Exception error) { if (!Fault(error)) throw; }
        }
        /// <summary>
        /// The fields are cleared before disposal, so a LostFocus or Fault raised during Dispose
        /// finds nothing active. endingLabel blocks nested calls until the finally runs, and the
        /// handlers are removed and mouse capture released before the editor is disposed.
        /// </summary>
        private void EndLabelSelection() {
            if (endingLabel || activeLabelEditor == null) return;
            endingLabel = true;
            TextBox editor = activeLabelEditor;
            activeLabelEditor = null; activeLabelSource = null;
            try { editor.LostFocus -= LabelLostFocus; editor.KeyDown -= LabelKey; editor.Capture = false; editor.Dispose(); }
            finally { endingLabel = false; }
        }
        /// <summary>
        /// Opens a modeless, resizable viewer with the full text in a read-only, non-wrapping,
        /// scrollable box, and returns it. Nothing opens, and null is returned, when the controller
        /// is disposed, the source is unreadable, or the text is empty.
        /// </summary>
        private Form ShowFullText(Control source, Func<string> read) {
            if (disposed || !CanRead(source)) return null;
            string value = SafeRead(read); if (value.Length == 0) return null;
            EndLabelSelection();
            Form window = new Form { Name = "textAccessFullText", Text = Word("Full text — select and copy", "Texte complet — sélectionner et copier", "Texto completo — seleccionar y copiar", "Vollständiger Text — auswählen und kopieren", "完整文字 — 选择和复制"), StartPosition = FormStartPosition.CenterParent, Width = 720, Height = 430, MinimumSize = new Size(320, 220), Font = source.Font, ShowInTaskbar = false };
            TextBox text = new TextBox { Name = "textAccessFullTextBody", Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, WordWrap = false, ScrollBars = ScrollBars.Both, BackColor = SystemColors.Window, Text = value };
            // The Close button is also the CancelButton, so Escape closes the viewer.
            Button close = new Button { Dock = DockStyle.Bottom, Height = Math.Max(30, source.Font.Height + 12), Text = Word("Close", "Fermer", "Cerrar", "Schließen", "关闭"), DialogResult = DialogResult.Cancel };
            close.Click += delegate { window.Close(); };
            window.Controls.Add(text); window.Controls.Add(close); window.CancelButton = close;
            Viewer viewer = new Viewer { Source = source, Read = read, Value = value, Form = window };
            // Each viewer is tracked until its window closes, so Idle and InvalidateSource can
            // close it when its source changes.
            viewers.Add(viewer); window.FormClosed += delegate { viewers.Remove(viewer); };
            // The window is owned by the source's form, or by the controller's owner when the
            // source has no form; a window owned inside the owner chain is itself bound on a later
            // discovery pass.
            Quiet.Place(window, source.FindForm() ?? owner); BrandSelection.Attach(text); window.Show(source.FindForm() ?? owner);
            // The caret starts at the beginning with nothing selected.
            text.Select(0, 0); text.Focus(); return window;
        }
        /// <summary>
        /// On each idle tick, closes viewers whose source became unreadable or whose text changed,
        /// and then binds owned forms at most once every 250 ms.
        /// </summary>
        private void Idle(object sender, EventArgs args) {
            if (disposed) return;
            try {
                // Language installation can recreate or dispose a dialog tree without raising Disposed
                // in every private container.  Its weak refresh may dispose that fixed viewer, so the
                // list must be copied before consulting it.
                foreach (Viewer viewer in viewers.ToArray())
                    if (!CanRead(viewer.Source) || SafeRead(viewer.Read) != viewer.Value) viewer.Form.Close();
                // Bounded catalogue hooking is deliberately not per mouse movement.
                int now = Environment.TickCount;
                // The unsigned difference survives TickCount wrapping: with lastDiscovery at
                // int.MaxValue - 100 and now at int.MinValue + 149, the difference is 250, so
                // discovery runs.
                if (unchecked((uint)(now - lastDiscovery)) < 250) return;
                lastDiscovery = now;
                DiscoverOwnedForms();
            } catch (Exception error) { if (!Fault(error)) throw; }
        }
        /// <summary>
        /// Binds every open form in the owner chain; forms that are already bound return early from
        /// Bind, and controls added later arrive through ControlAdded.
        /// </summary>
        private void DiscoverOwnedForms() {
            if (disposed || discovering || owner.IsDisposed) return;
            discovering = true;
            try { foreach (Form form in Application.OpenForms.Cast<Form>().ToArray()) if (Owned(form)) Bind(form); }
            finally { discovering = false; }
        }
        // The application-wide filter also sees messages for native child windows.
        public bool PreFilterMessage(ref Message message) {
            try { return FilterMessage(ref message); }
            catch (Exception error) { if (!Fault(error)) throw; return false; }
        }
        /// <summary>
        /// Does two independent jobs: on mouse moves it shows or hides the ListView header tip, and
        /// on key-down of C it handles Ctrl+C and Ctrl+Shift+C for bound controls.
        /// </summary>
        private bool FilterMessage(ref Message message) {
            const int WmMouseMove = 0x0200, WmNcMouseMove = 0x00A0, WmNcLButtonDown = 0x00A1, WmNcRButtonDown = 0x00A4;
            const int WmLButtonDown = 0x0201, WmRButtonDown = 0x0204, WmMButtonDown = 0x0207, WmMouseWheel = 0x020A;
            const int WmKeyDown = 0x0100, WmSysKeyDown = 0x0104, WmKeyC = 0x43;
            if (!disposed && message.Msg == WmMouseMove) {
                // FromChildHandle maps the header's own native window back to the ListView that
                // contains it.
                ListView list = Control.FromChildHandle(message.HWnd) as ListView;
                Binding binding;
                if (list != null && bindings.TryGetValue(list, out binding) && CanRead(list)) {
                    Point point = list.PointToClient(Cursor.Position);
                    string header = HeaderTip(list, point);
                    if (header.Length == 0) HideHeaderTip();
                    else if (list != headerTipList || header != headerTipText) ShowHeaderTip(list, header, point);
                } else HideHeaderTip();
            } else if (headerTipList != null) {
                // Any click, wheel, key press or non-client mouse move hides a visible header tip.
                if (message.Msg == WmNcMouseMove || message.Msg == WmNcLButtonDown || message.Msg == WmNcRButtonDown ||
                    message.Msg == WmLButtonDown || message.Msg == WmRButtonDown || message.Msg == WmMButtonDown ||
                    message.Msg == WmMouseWheel || message.Msg == WmKeyDown || message.Msg == WmSysKeyDown)
                    HideHeaderTip();
            }
            // WParam carries the key code of the pressed key.
            if (disposed || message.Msg != WmKeyDown || (int)message.WParam != WmKeyC) return false;
            Keys modifiers = Control.ModifierKeys;
            // Exactly Ctrl or Ctrl+Shift is required, so combinations that include Alt pass
            // through.
            if (modifiers != Keys.Control && modifiers != (Keys.Control | Keys.Shift)) return false;
            Control source = Control.FromChildHandle(message.HWnd);
            // The key goes to the focused window; it is acted on only when that window is a bound,
            // readable control on a form in the owner chain.
            if (source == null || InternalControl(source) || !bindings.ContainsKey(source) || !CanRead(source) || !Owned(source.FindForm())) return false;
            if (modifiers == (Keys.Control | Keys.Shift)) {
                // Ctrl+Shift+C opens a viewer for the current selection and is consumed.
                ShowFullText(source, ValueReader(source, Point.Empty, false));
                return true;
            }
            // In edit/writable mode, Ctrl+C belongs to the native text engine and its active selection.
            DataGridView grid = source as DataGridView;
            // Ctrl+C on a list, a list box or a grid that is not editing copies the selection and
            // is consumed; any other control receives the key as usual.
            if (source is ListView || source is ListBox || grid != null && !grid.IsCurrentCellInEditMode) { Copy(SelectedValues(source, false)); return true; }
            return false;
        }
        // Windows owns the list's rectangle and hit testing; we only paint its live label over it.
        private void ShowHeaderTip(ListView list, string header, Point point) {
            if (disposed || list == null || list.IsDisposed || !list.IsHandleCreated) return;
            if (headerTipList != null && headerTipList != list) HideHeaderTip();
            headerTipList = list; headerTipText = header; headerTipShownAt = Environment.TickCount;
            headerTip.Show(WrapTip(header), list, point.X + 12, point.Y + 24); headerTipTimer.Start();
        }
        /// <summary>
        /// Stops the timer and clears the fields before hiding, so anything that runs during the
        /// hide already sees no tip; if hiding on the old list fails, every header tip is removed
        /// instead.
        /// </summary>
        private void HideHeaderTip() {
            headerTipTimer.Stop(); ListView old = headerTipList; headerTipList = null; headerTipText = "";
            if (old == null || disposed) return;
            // A disposed ToolTip cannot know that its target handle changed; hide it first.
            if (!old.IsDisposed && old.IsHandleCreated) {
                try { headerTip.Hide(old); }
                catch (Exception) { headerTip.RemoveAll(); }
            } else headerTip.RemoveAll();
        }
        /// <summary>
        /// Keeps the tip only while the list is alive and readable, an application form is active,
        /// fewer than 15000 ms have passed, and the cursor is still on a header with the same text;
        /// otherwise the tip is hidden. On a handled fault the state is cleared directly.
        /// </summary>
        private void HeaderTipTick(object sender, EventArgs args) {
            ListView list = headerTipList;
            if (list == null) { headerTipTimer.Stop(); return; }
            try {
                // Mouse-leave messages do not cross the application's separate Form windows.
                bool keep = !list.IsDisposed && list.IsHandleCreated && CanRead(list) && Form.ActiveForm != null &&
                    unchecked((uint)(Environment.TickCount - headerTipShownAt)) < 15000u &&
                    HeaderTip(list, list.PointToClient(Cursor.Position)) == headerTipText;
                if (!keep) HideHeaderTip();
            } catch (Exception error) { if (!Fault(error)) throw; headerTipTimer.Stop(); headerTipList = null; headerTipText = ""; }
        }
        /// <summary>
        /// Headers keep their default painting.
        /// </summary>
        private void HeaderDraw(object sender, DrawListViewColumnHeaderEventArgs args) { args.DrawDefault = true; }
        /// <summary>
        /// Rows paint nothing themselves; each sub-item is painted in CellDraw.
        /// </summary>
        private void ItemDraw(object sender, DrawListViewItemEventArgs args) { args.DrawDefault = false; }
        /// <summary>
        /// Unselected cells use default painting; selected cells are filled with
        /// BrandSelection.SelectionColor and their text is drawn black, inset, single line with
        /// ellipsis, following the column header's alignment.
        /// </summary>
        private void CellDraw(object sender, DrawListViewSubItemEventArgs args) {
            if (!args.Item.Selected) { args.DrawDefault = true; return; }
            try {
                using (SolidBrush selection = new SolidBrush(BrandSelection.SelectionColor)) args.Graphics.FillRectangle(selection, args.Bounds);
                Rectangle textBounds = args.Bounds;
                textBounds.X += CellInset; textBounds.Width = Math.Max(0, textBounds.Width - CellInset * 2);
                TextFormatFlags flags = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter;
                if (args.Header.TextAlign == HorizontalAlignment.Right) flags |= TextFormatFlags.Right;
                else if (args.Header.TextAlign == HorizontalAlignment.Center) flags |= TextFormatFlags.HorizontalCenter;
                // The item's font applies when the item styles its sub-items; otherwise the
                // sub-item's own font, falling back to the list font.
                Font font = args.Item.UseItemStyleForSubItems ? args.Item.Font : args.SubItem.Font;
                if (font == null) font = ((ListView)sender).Font;
                DrawListText(args.Graphics, args.SubItem.Text ?? "", font, textBounds, Color.Black, flags);
            } catch (Exception error) {
                if (!Fault(error)) throw;
                // After a handled fault the cell falls back to default painting.
                args.DrawDefault = true;
            }
        }
        // Keep this independent of TextRenderer.DrawText's LRESULT/WPARAM bridge.
        private static void DrawListText(Graphics graphics, string text, Font font,
                                         Rectangle bounds, Color color, TextFormatFlags flags) {
            if (text.Length == 0 || bounds.Width <= 0 || bounds.Height <= 0) return;
            IntPtr hfont = font.ToHfont();
            try {
                IntPtr dc = graphics.GetHdc();
                try {
                    IntPtr oldFont = SelectObject(dc, hfont);
                    int oldColor = SetTextColor(dc, ColorTranslator.ToWin32(color));
                    int oldMode = SetBkMode(dc, 1); // TRANSPARENT; don't erase our selection fill.
                    NativeRect nativeBounds = new NativeRect {
                        Left = bounds.Left, Top = bounds.Top, Right = bounds.Right, Bottom = bounds.Bottom
                    };
                    // The TextFormatFlags value is passed as the DrawText format without
                    // translation.
                    DrawText(dc, text, text.Length, ref nativeBounds, (int)flags);
                    SetBkMode(dc, oldMode); SetTextColor(dc, oldColor); SelectObject(dc, oldFont);
                } finally { graphics.ReleaseHdc(dc); }
            } finally { DeleteObject(hfont); }
        }
        /// <summary>
        /// Hides a header tip on this control and removes every handler that Bind attached.
        /// Children are not unbound here; each has its own Disposed hook, and Dispose visits every
        /// key.
        /// </summary>
        private void Unbind(Control source) {
            if (source == headerTipList) HideHeaderTip();
            Binding binding; if (!bindings.TryGetValue(source, out binding)) return;
            bindings.Remove(source);
            source.ControlAdded -= Added; source.Disposed -= Removed; source.TextChanged -= Changed;
            source.FontChanged -= Changed; source.SizeChanged -= Changed; source.LocationChanged -= Placed;
            source.ParentChanged -= Changed; source.VisibleChanged -= Changed; source.EnabledChanged -= Changed;
            source.MouseEnter -= Enter; source.MouseMove -= Moved; source.MouseDown -= Down;
            if (binding.Menu != null) { DataGridView grid = source as DataGridView; if (grid != null) { grid.CellBeginEdit -= GridBeginEdit; grid.CellEndEdit -= GridEndEdit; }
                // Leave the menu of a control that Windows Forms is disposing alone.
                if (!source.IsDisposed && !source.Disposing && ReferenceEquals(source.ContextMenuStrip, binding.Menu)) source.ContextMenuStrip = null;
                binding.Menu.Dispose(); }
            ListView list = source as ListView;
            // Item tooltips and owner draw are restored only on lists that are not being disposed.
            if (list != null && !source.IsDisposed && !source.Disposing) {
                list.ShowItemToolTips = binding.WasItemTips;
                if (binding.DrawList) { list.DrawColumnHeader -= HeaderDraw; list.DrawItem -= ItemDraw; list.DrawSubItem -= CellDraw; list.OwnerDraw = false; }
            }
        }
        /// <summary>
        /// Runs once: stops the filter and idle hook first, so no new work starts, then ends the
        /// selection, closes viewers, unbinds every control and disposes the tooltips and timer.
        /// </summary>
        public void Dispose() {
            if (disposed) return; disposed = true;
            Application.Idle -= Idle; Application.RemoveMessageFilter(this); EndLabelSelection();
            foreach (Viewer viewer in viewers.ToArray()) viewer.Form.Close();
            foreach (Control child in bindings.Keys.ToArray()) Unbind(child);
            headerTipTimer.Stop(); headerTipTimer.Dispose(); headerTipList = null; headerTip.Dispose(); tip.Dispose();
        }
        /// <summary>
        /// Weak tables keyed by instance, so a mark or help text never keeps its control, column or
        /// page alive.
        /// </summary>
        private static readonly ConditionalWeakTable<Control, object> noTips = new ConditionalWeakTable<Control, object>();
        private static readonly ConditionalWeakTable<Label, object> contentLabels = new ConditionalWeakTable<Label, object>();
        private static readonly object ContentMark = new object();
        /// <summary>
        /// Shared across instances and capped at 50 entries; Fault adds to it under its lock.
        /// </summary>
        internal static readonly List<string> Faults = new List<string>();
        private static readonly ConditionalWeakTable<object, HelpText> helpTexts = new ConditionalWeakTable<object, HelpText>();
        /// <summary>
        /// Sequential layout of four ints in left, top, right, bottom order, matching the Win32
        /// RECT the native calls read and fill.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct NativeRect { public int Left, Top, Right, Bottom; }
        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam);
        /// <summary>
        /// Overload for messages whose last argument points to a rectangle the window fills in.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr window, int message, IntPtr wParam, ref NativeRect rect);
        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr window, out NativeRect rect);
        [DllImport("gdi32.dll")]
        private static extern IntPtr SelectObject(IntPtr dc, IntPtr item);
        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr item);
        [DllImport("gdi32.dll")]
        private static extern int SetTextColor(IntPtr dc, int color);
        [DllImport("gdi32.dll")]
        private static extern int SetBkMode(IntPtr dc, int mode);
        /// <summary>
        /// Unicode marshalling passes the string as UTF-16, so count is its length in chars.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int DrawText(IntPtr dc, string text, int count, ref NativeRect rect, int format);
    }
}
