/*
 * Scales a WinForms main window, and the dialogs it owns, to a chosen text-size percentage by
 * changing both fonts and control geometry. Each captured control keeps an unscaled base font in a
 * FontState. ApplyOneFont derives the displayed font from a shared cache, while ScaleSteps moves
 * geometry back to 100 percent and then on to the target. Change drives a switch of percentage
 * across all surfaces inside a redraw hold, and hidden tab pages can be left at their old geometry
 * in pagePercent until they are selected. BeginLanguageChange and EndLanguageChange bracket a
 * change of resource texts: they drop everything to 100 percent, rebase fonts and sizes, and then
 * reapply the percentage.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ValroLor {
    /// <summary>
    /// Owns the cached display fonts, which are disposed with the owner form, and every captured
    /// base font, which is disposed in Removed or Dispose. The dialog discovery timer runs until
    /// Dispose.
    /// </summary>
    public sealed class ReadabilityController : IDisposable {
        /// <summary>
        /// The window message and RedrawWindow flags that HoldRedraw and ReleaseRedraw use to
        /// freeze painting and then repaint the frame and all children in one pass.
        /// </summary>
        const int WM_SETREDRAW = 11;
        const uint RDW_INVALIDATE = 0x0001;
        const uint RDW_ERASE = 0x0004;
        const uint RDW_ALLCHILDREN = 0x0080;
        const uint RDW_UPDATENOW = 0x0100;
        const uint RDW_FRAME = 0x0400;
        /// <summary>
        /// The wait-cursor threshold in milliseconds; WaitCursor and Change compare against the
        /// same 150 as a literal.
        /// </summary>
        internal const int WaitCursorMs = 150;

        /// <summary>
        /// DefWindowProc is called directly with WM_SETREDRAW, so the message gets default window
        /// handling and does not pass through the control's own window procedure.
        /// </summary>
        [DllImport("user32.dll")]
        static extern IntPtr DefWindowProc(IntPtr h, int msg, IntPtr w, IntPtr l);
        [DllImport("user32.dll")]
        static extern bool RedrawWindow(IntPtr h, IntPtr rect, IntPtr rgn, uint flags);
        [DllImport("user32.dll")]
        static extern bool IsWindowVisible(IntPtr h);

        /// <summary>
        /// Base is the control's font at 100 percent and belongs to this entry, so it is disposed
        /// when replaced or removed. Applied points into the shared displayFonts cache and is not
        /// disposed here. Inherited records that the Font property is not set on the control
        /// itself, so the control follows its parent.
        /// </summary>
        sealed class FontState {
            public Font Base;
            public Font Applied;
            public bool Inherited;
            public FontState(Font font, bool inherited) { Base = font; Inherited = inherited; }
        }

        /// <summary>
        /// A root that is scaled as a unit: the main form, an added control, or a discovered
        /// dialog. GeometryPercent is the percentage its layout currently has. DialogCanvas is set
        /// once a dialog has been wrapped in a scroll panel. OriginalMaximumSize keeps the form's
        /// own limit from before FitDialogCanvas overwrites MaximumSize.
        /// </summary>
        sealed class Surface {
            public Control Root;
            public Panel DialogCanvas;
            public Size OriginalMaximumSize;
            public int GeometryPercent = 100;
        }

        /// <summary>
        /// One redraw hold. Windows lists the handles whose painting was switched off, and is empty
        /// for nested holds. Clock starts at creation so Tick can show the wait cursor once 150 ms
        /// have passed. Wait records that the cursor was changed, so ReleaseRedraw knows to restore
        /// it.
        /// </summary>
        sealed class Hold {
            public bool Wait;
            public readonly List<Control> Windows = new List<Control>();
            public readonly Stopwatch Clock = Stopwatch.StartNew();
        }

        readonly Form owner;
        /// <summary>
        /// Every captured control with its font state. Membership is what Capture, FontChanged and
        /// Removed check, and the keys are exactly the controls whose events are hooked.
        /// </summary>
        readonly Dictionary<Control, FontState> fonts = new Dictionary<Control, FontState>();
        /// <summary>
        /// Scaled fonts shared across controls, keyed by family, size, style, charset and percent.
        /// They are disposed only when the owner form is disposed, so a control's Applied font
        /// stays valid while the owner lives.
        /// </summary>
        readonly Dictionary<string, Font> displayFonts = new Dictionary<string, Font>();
        /// <summary>
        /// The column header height each grid had when it was captured; GridHeads scales it by
        /// percent as a lower bound.
        /// </summary>
        readonly Dictionary<DataGridView, int> gridHeaderHeights = new Dictionary<DataGridView, int>();
        readonly List<Surface> surfaces = new List<Surface>();
        /// <summary>
        /// The roots that BeginLanguageChange suspends and EndLanguageChange resumes: the owner
        /// plus every surface that lies outside it.
        /// </summary>
        readonly List<Control> languageLayoutRoots = new List<Control>();
        readonly HashSet<Form> excludedDialogs = new HashSet<Form>();
        /// <summary>
        /// Polls every 250 ms for newly opened dialogs owned by the main form.
        /// </summary>
        readonly Timer dialogs = new Timer { Interval = 250 };
        /// <summary>
        /// Tab pages left at an older geometry, mapped to the percentage their layout still has.
        /// While a page is in this map, every recursive walk that checks Waiting skips its subtree.
        /// </summary>
        readonly Dictionary<TabPage, int> pagePercent = new Dictionary<TabPage, int>();
        /// <summary>
        /// Captured pages that were taken out of their tab control without being disposed. On the
        /// next percentage change, MarkDetached turns them into waiting pages.
        /// </summary>
        readonly HashSet<TabPage> detachedPages = new HashSet<TabPage>();
        /// <summary>
        /// busy is set while this class scales or sets fonts, so ControlAdded and FontChanged
        /// events raised by that work are ignored. languageChange does the same between
        /// BeginLanguageChange and EndLanguageChange.
        /// </summary>
        bool busy, disposed, languageChange;
        /// <summary>
        /// Nonzero while this class assigns a font itself, so the FontChanged event that follows is
        /// not taken as a new base.
        /// </summary>
        int settingFont;
        public event EventHandler Changed;
        public event EventHandler PageRestyled;
        internal int WaitingPages { get { return pagePercent.Count; } }
        internal bool IsWaiting(Control page) { return Waiting(page); }
        /// <summary>
        /// True when the control sits in a waiting page, meaning its geometry and font still
        /// reflect an older percentage.
        /// </summary>
        internal bool Behind(Control control) {
            return pagePercent.Count > 0 && control != null && UnderWaiting(control);
        }
        public int Percent { get; private set; }

        /// <summary>
        /// Reads the stored percentage but does not apply it; applying Percent is left to later
        /// calls. AutoScaleMode is switched off first so WinForms' own font scaling does not
        /// compete with the Scale calls made here. The tree is captured with normalize, so fonts
        /// that are already scaled are traced back to their base.
        /// </summary>
        public ReadabilityController(Form owner) {
            this.owner = owner;
            Percent = ReadabilityPreference.Read();
            owner.AutoScaleMode = AutoScaleMode.None;
            Capture(owner, true);
            // The shared scaled fonts live as long as the owner form, because controls keep
            // showing them.
            owner.Disposed += delegate {
                foreach (Font font in displayFonts.Values)
                    font.Dispose();
                displayFonts.Clear();
            };
            dialogs.Tick += delegate { DiscoverDialogs(); };
            dialogs.Start();
        }

        /// <summary>
        /// Ignored for null, after Dispose, for excluded dialogs and for roots already present. A
        /// new surface starts with GeometryPercent 100, so ApplySurface scales it from 100 to
        /// Percent. For example, at 125 the root is scaled by 1.25 and its fonts are set to 125
        /// percent of their base.
        /// </summary>
        public void AddSurface(Control root) {
            if (root == null || disposed || root is Form && excludedDialogs.Contains((Form)root) || surfaces.Any(s => s.Root == root))
                return;
            ContainerControl container = root as ContainerControl;
            if (container != null)
                container.AutoScaleMode = AutoScaleMode.None;
            Form form = root as Form;
            surfaces.Add(new Surface { Root = root,
                OriginalMaximumSize = form == null ? Size.Empty : form.MaximumSize });
            Capture(root, true);
            ApplySurface(surfaces[surfaces.Count - 1], Percent, false, true);
        }

        /// <summary>
        /// Works out the 100 percent font of a control whose current font may already be scaled. It
        /// tries these cases in order. An inherited font copies the captured parent's base. A font
        /// that is the same object as a cached Applied font maps to that state's base. A font
        /// matching the parent's current family and size is rebuilt at the parent's base size.
        /// Inside a waiting page, a font matching the owner's applied font is rebuilt at the
        /// owner's base size. Otherwise the current font is the base. Each case returns a new Font
        /// owned by the caller.
        /// </summary>
        Font UnscaledFont(Control control) {
            Font current = control.Font, parentBase;
            PropertyDescriptor stored = TypeDescriptor.GetProperties(control)["Font"];
            FontState parent;
            if (stored != null && !stored.ShouldSerializeValue(control)
                    && control.Parent != null && fonts.TryGetValue(control.Parent, out parent))
                return (Font)parent.Base.Clone();
            foreach (FontState state in fonts.Values)
                if (state.Applied != null && object.ReferenceEquals(current, state.Applied))
                    return (Font)state.Base.Clone();
            // A top-level form has no parent, so its owning form stands in. Sizes are compared
            // within 0.005 points because SizeInPoints is a float derived from the stored unit.
            Control owner = control.Parent ?? (control as Form)?.Owner;
            if (owner != null && fonts.TryGetValue(owner, out parent) && parent.Applied != null
                    && current.FontFamily.Name == owner.Font.FontFamily.Name
                    && Math.Abs(current.SizeInPoints - owner.Font.SizeInPoints) < 0.005f) {
                parentBase = parent.Base;
                return new Font(current.FontFamily, parentBase.SizeInPoints,
                    current.Style, GraphicsUnit.Point, current.GdiCharSet);
            }
            // For a control inside a waiting page whose percent differs from Percent, a font equal
            // to the owner's currently applied font is mapped back to the owner's base size.
            if (pagePercent.Count > 0 && LocalPercent(control) != Percent
                    && fonts.TryGetValue(this.owner, out parent) && parent.Applied != null
                    && current.FontFamily.Name == parent.Applied.FontFamily.Name
                    && Math.Abs(current.SizeInPoints - parent.Applied.SizeInPoints) < 0.005f)
                return new Font(current.FontFamily, parent.Base.SizeInPoints,
                    current.Style, GraphicsUnit.Point, current.GdiCharSet);
            return (Font)current.Clone();
        }

        /// <summary>
        /// Registers a control and its whole subtree once; a disposed or already captured control
        /// ends the walk there. With normalize false, the current font is cloned as it is. Besides
        /// the font state, Capture records grid header heights, auto-size base and design sizes,
        /// and cell-filler sizes, then hooks the events that keep these tables current. All
        /// recorded sizes are at the geometry the control has when captured.
        /// </summary>
        void Capture(Control control, bool normalize) {
            if (control.IsDisposed || fonts.ContainsKey(control))
                return;
            ContainerControl container = control as ContainerControl;
            if (container != null)
                container.AutoScaleMode = AutoScaleMode.None;
            PropertyDescriptor descriptor = TypeDescriptor.GetProperties(control)["Font"];
            fonts.Add(control, new FontState(normalize ? UnscaledFont(control)
                : (Font)control.Font.Clone(),
                descriptor != null && !descriptor.ShouldSerializeValue(control)));
            DataGridView grid = control as DataGridView;
            if (grid != null) {
                gridHeaderHeights.Add(grid, grid.ColumnHeadersHeight);
                grid.SizeChanged += FillGridResized;
            }
            // Forms are excluded. Other controls that have an AutoSizeMode property get their
            // current size and a design size stored for GrowOnlyBack and RebaseGrowOnly.
            if (!(control is Form) && AutoSizeModeOf(control) != null) {
                autoBase[control] = control.Size;
                autoDesigned[control] = Designed(control);
            }
            if (CellFiller(control))
                builtSize[control] = control.Size;
            control.ControlAdded += Added;
            control.FontChanged += FontChanged;
            control.Disposed += Removed;
            // Tab containers of type HoldTabs get selection, move and removal hooks, which drive
            // the deferred restyling of pages.
            HoldTabs tabs = control as HoldTabs;
            if (tabs != null) {
                tabs.Selecting += PageSelecting;
                tabs.ParentChanged += TabsMoved;
                tabs.ControlRemoved += PageDetached;
            }
            TabPage page = control as TabPage;
            if (page != null) {
                page.VisibleChanged += PageShown;
                page.ParentChanged += PageAttached;
            }
            foreach (Control child in control.Controls) Capture(child, normalize);
        }

        /// <summary>
        /// A new control is captured. It is scaled only when it was not captured before and no pass
        /// is running. Scaling uses the percent of the place where it lands: inside a waiting page
        /// that is the page's old percent, so it matches its siblings until the page is restyled.
        /// The ratio percent/100 treats the arriving geometry as 100 percent, so at 150 a control
        /// 100 pixels wide becomes 150 wide.
        /// </summary>
        void Added(object sender, ControlEventArgs args) {
            if (disposed || args.Control.IsDisposed)
                return;
            bool captured = fonts.ContainsKey(args.Control);
            Capture(args.Control, true);
            if (!captured && !busy && !languageChange) {
                busy = true;
                try {
                    int percent = LocalPercent(args.Control);
                    ScaleLive(args.Control, percent / 100f);
                    ApplyFonts(args.Control, percent);
                    ImproveRows(args.Control, percent);
                } finally {
                    busy = false;
                }
            }
        }

        /// <summary>
        /// Runs on each captured control's Disposed event and drops the control from every table.
        /// The base font is disposed because FontState owns it, while the Applied font stays in the
        /// shared cache. A surface rooted at the control is removed as well.
        /// </summary>
        void Removed(object sender, EventArgs args) {
            Control control = (Control)sender;
            FontState state;
            if (!fonts.TryGetValue(control, out state))
                return;
            fonts.Remove(control);
            state.Base.Dispose();
            Unhook(control);
            rowHeights.Remove(control);
            autoBase.Remove(control);
            autoDesigned.Remove(control);
            builtSize.Remove(control);
            TabPage removedPage = control as TabPage;
            if (removedPage != null) {
                lastShape.Remove(removedPage);
                shapes.Remove(removedPage);
            }
            DataGridView grid2 = control as DataGridView;
            if (grid2 != null) {
                gridHeaderHeights.Remove(grid2);
                grid2.SizeChanged -= FillGridResized;
            }
            surfaces.RemoveAll(s => s.Root == control);
        }

        /// <summary>
        /// Treats a font set from outside this class as a new base. If the new font has the applied
        /// family and size, for instance a style change on the scaled font, its style is taken and
        /// the base size is kept. Otherwise UnscaledFont works out the base. Example: a 9 pt base
        /// at 150 percent shows 13.5 pt, and setting a bold 13.5 pt font gives a bold 9 pt base,
        /// shown as bold 13.5 pt.
        /// </summary>
        void FontChanged(object sender, EventArgs args) {
            if (disposed || busy || languageChange || settingFont != 0)
                return;
            Control control = (Control)sender;
            FontState state;
            if (control.IsDisposed || !fonts.TryGetValue(control, out state))
                return;
            Font value = control.Font, replacement;
            // A font at the currently applied size keeps the remembered base size.
            if (state.Applied != null && value.FontFamily.Name == state.Applied.FontFamily.Name
                    && Math.Abs(value.SizeInPoints - state.Applied.SizeInPoints) < 0.005f)
                replacement = new Font(value.FontFamily, state.Base.SizeInPoints,
                    value.Style, GraphicsUnit.Point, value.GdiCharSet);
            else
                replacement = UnscaledFont(control);
            PropertyDescriptor descriptor = TypeDescriptor.GetProperties(control)["Font"];
            // Whether the control inherits its font is read again, since the new assignment may
            // have set the Font property on the control itself.
            state.Inherited = descriptor != null && !descriptor.ShouldSerializeValue(control);
            Font previous = state.Base;
            state.Base = replacement;
            previous.Dispose();
            // The scaled font is applied at the control's local percent, then pushed down to the
            // children that inherit it.
            ApplyOneFont(control, LocalPercent(control));
            InheritFonts(control);
        }

        /// <summary>
        /// Copies the parent's base to each child marked Inherited and recurses downward. Waiting
        /// pages are skipped, and so are children whose base already equals the parent's, so
        /// subtrees that have not changed are left alone. Each child gets its own clone because
        /// every FontState disposes its own base.
        /// </summary>
        void InheritFonts(Control parent) {
            FontState parentState;
            if (!fonts.TryGetValue(parent, out parentState)) return;
            foreach (Control child in parent.Controls) {
                FontState state;
                if (child.IsDisposed || Waiting(child)) continue;
                if (!fonts.TryGetValue(child, out state) || !state.Inherited
                        || state.Base.Equals(parentState.Base))
                    continue;
                Font previous = state.Base;
                state.Base = (Font)parentState.Base.Clone();
                previous.Dispose();
                ApplyOneFont(child, LocalPercent(child));
                InheritFonts(child);
            }
        }

        void Unhook(Control control) {
            HoldTabs tabs = control as HoldTabs;
            if (tabs != null) {
                tabs.Selecting -= PageSelecting;
                tabs.ParentChanged -= TabsMoved;
                tabs.ControlRemoved -= PageDetached;
            }
            TabPage page = control as TabPage;
            if (page != null) {
                page.VisibleChanged -= PageShown;
                page.ParentChanged -= PageAttached;
                pagePercent.Remove(page);
                detachedPages.Remove(page);
            }
        }

        bool Waiting(Control control) {
            return control is TabPage && pagePercent.ContainsKey((TabPage)control);
        }

        // True for a waiting page and for every control inside it.
        bool UnderWaiting(Control control) {
            for (Control c = control; c != null; c = c.Parent)
                if (Waiting(c)) return true;
            return false;
        }

        /// <summary>
        /// The nearest enclosing waiting page decides the percent; with no waiting pages, the walk
        /// up the parents is skipped. A control in a page waiting at 100 while Percent is 150 gets
        /// 100.
        /// </summary>
        int LocalPercent(Control control) {
            if (pagePercent.Count > 0)
                for (Control c = control; c != null; c = c.Parent) {
                    TabPage page = c as TabPage;
                    int value;
                    if (page != null && pagePercent.TryGetValue(page, out value))
                        return value;
                }
            return Percent;
        }

        /// <summary>
        /// Before the handle exists, SelectedTab can be null even though the first tab is the one
        /// that will be shown, so that page counts as shown.
        /// </summary>
        static TabPage ShownPage(TabControl tabs) {
            TabPage page = tabs.SelectedTab;
            if (page == null && !tabs.IsHandleCreated && tabs.TabCount > 0)
                page = tabs.TabPages[0];
            return page;
        }

        /// <summary>
        /// Inside each HoldTabs, records every page except the shown one as waiting at the old
        /// percent from. The shown page and all non-page children are walked further, so nested tab
        /// controls are marked too. A page that is already waiting keeps its older percent and is
        /// not entered, because its subtree is still at that percent.
        /// </summary>
        void MarkWaiting(Control root, int from) {
            HoldTabs tabs = root as HoldTabs;
            TabPage kept = tabs == null ? null : ShownPage(tabs);
            foreach (Control child in root.Controls) {
                TabPage page = child as TabPage;
                if (page == null || !pagePercent.ContainsKey(page)) {
                    if (tabs != null && page != null && page != kept)
                        pagePercent[page] = from;
                    else
                        MarkWaiting(child, from);
                }
            }
        }

        /// <summary>
        /// Marks the subtree, scales it, and then handles the pages of each HoldTabs separately,
        /// because ScaleOnce stops at HoldTabs.
        /// </summary>
        void ScaleLive(Control root, float ratio) {
            ScaleOnce(root);
            root.Scale(new SizeF(ratio, ratio));
            ScalePages(root, ratio);
        }

        /// <summary>
        /// Each non-waiting child of a HoldTabs is marked and scaled one by one, and the recursion
        /// goes on into every child so that nested tab controls are reached. Waiting pages keep
        /// their old geometry.
        /// </summary>
        void ScalePages(Control root, float ratio) {
            HoldTabs tabs = root as HoldTabs;
            foreach (Control child in root.Controls) {
                if (Waiting(child))
                    continue;   // remembered, waiting for selection
                if (tabs != null) {
                    ScaleOnce(child);
                    child.Scale(new SizeF(ratio, ratio));
                    Tick();
                }
                ScalePages(child, ratio);
            }
        }

        static PropertyInfo requiredScaling;
        static bool requiredScalingLooked;

        // Marks the control tree for a full Scale; see Control.RequiredScaling.
        static void ScaleOnce(Control root) {
            // The non-public property is looked up once per process. If it is missing, has another
            // type, or setting it throws, marking stays off for the rest of the process and
            // scaling continues without it. The error is logged unless Quiet is on and no log
            // folder override is set.
            try {
                if (!requiredScalingLooked) {
                    requiredScalingLooked = true;
                    PropertyInfo property = typeof(Control).GetProperty("RequiredScaling",
                        BindingFlags.Instance | BindingFlags.NonPublic);
                    if (property != null && property.CanWrite && property.PropertyType == typeof(BoundsSpecified))
                        requiredScaling = property;
                }
                if (requiredScaling == null)
                    return;
                requiredScaling.SetValue(root, BoundsSpecified.All, null);
            } catch (Exception ex) {
                requiredScaling = null;
                try { if (!Quiet.On || ErrorLog.FolderOverride != null) ErrorLog.Write(ex, "text size (handled: scaling marks switched off)"); }
                catch (Exception) { }
                return;
            }
            // Children of a HoldTabs are left to ScalePages, which marks each page right before
            // scaling it.
            if (!(root is HoldTabs))
                foreach (Control child in root.Controls) ScaleOnce(child);
        }

        // A scrolled container scales its children from negative Locations,
        // so the scroll offset is dropped first.
        void Unscroll(Control root) {
            ScrollableControl scroller = root as ScrollableControl;
            if (scroller != null && scroller.AutoScroll
                    && scroller.AutoScrollPosition != Point.Empty)
                scroller.AutoScrollPosition = Point.Empty;
            foreach (Control child in root.Controls)
                if (!Waiting(child)) Unscroll(child);
        }

        /// <summary>
        /// Geometry passes through 100 percent. It is first scaled by 100/from; GrowOnly controls
        /// and table cell fillers then get their recorded sizes back; finally it is scaled by
        /// to/100. This keeps rounding and growth from building up over repeated changes. From 125
        /// to 150: scale by 0.8, restore the recorded sizes, then scale by 1.5.
        /// </summary>
        void ScaleSteps(Control root, int from, int to) {
            if (from == to)
                return;
            Unscroll(root);
            if (from != 100)
                ScaleLive(root, 100f / from);    // back to 100 percent
            GrowOnlyBack(root);
            BuiltBack(root);
            if (to != 100)
                ScaleLive(root, to / 100f);
            // A layout saved earlier for a top page at the target percent replaces the scaled
            // result, when it still matches.
            Remembered(root, to);
        }

        /// <summary>
        /// A page sitting directly in a HoldTabs with no TabPage above it. Shapes are kept only for
        /// these outermost pages, and a nested page is covered by its top page's shape.
        /// </summary>
        static bool TopPage(Control control) {
            TabPage page = control as TabPage;
            if (page == null || !(page.Parent is HoldTabs))
                return false;
            for (Control c = page.Parent; c != null; c = c.Parent)
                if (c is TabPage)
                    return false;
            return true;
        }

        /// <summary>
        /// A snapshot of a top page's layout: each non-waiting descendant in tree order with its
        /// bounds, at a given percent and owner client size. Restoring it returns the page to the
        /// exact bounds it had at that percent, rather than the rounded result of scaling there and
        /// back.
        /// </summary>
        sealed class Shape {
            public int Percent;
            public Size Window;
            public Control[] Controls;
            public Rectangle[] Bounds;
        }

        Shape ShapeOf(TabPage page, int percent) {
            List<Control> controls = new List<Control>();
            Collect(page, controls);
            return new Shape { Percent = percent, Window = owner.ClientSize,
                Controls = controls.ToArray(),
                Bounds = controls.Select(c => c.Bounds).ToArray() };
        }

        void Collect(Control root, List<Control> controls) {
            foreach (Control child in root.Controls)
                if (!Waiting(child)) {
                    controls.Add(child);
                    Collect(child, controls);
                }
        }

        /// <summary>
        /// Compares window size, control order and every bound. Any difference means something
        /// other than scaling changed the layout.
        /// </summary>
        static bool SameShape(Shape left, Shape right) {
            if (left == null || right == null || left.Window != right.Window
                    || left.Controls.Length != right.Controls.Length)
                return false;
            for (int i = 0; i < left.Controls.Length; i++)
                if (left.Controls[i] != right.Controls[i]
                        || left.Bounds[i] != right.Bounds[i])
                    return false;
            return true;
        }

        /// <summary>
        /// lastShape is the most recent snapshot per page. shapes holds each page's snapshots by
        /// percent. ForgetReason keeps the Why text for the latest discard.
        /// </summary>
        readonly Dictionary<TabPage, Shape> lastShape = new Dictionary<TabPage, Shape>();
        readonly Dictionary<TabPage, Dictionary<int, Shape>> shapes = new Dictionary<TabPage, Dictionary<int, Shape>>();
        internal string ForgetReason = "";

        /// <summary>
        /// Yields the outermost non-waiting top pages under root. Once a top page is found, its
        /// children are not searched, and a waiting top page yields nothing.
        /// </summary>
        IEnumerable<TabPage> TopPages(Control root) {
            if (TopPage(root)) {
                if (!Waiting(root))
                    yield return (TabPage)root;
                yield break;
            }
            foreach (Control child in root.Controls)
                if (!Waiting(child))
                    foreach (TabPage page in TopPages(child))
                        yield return page;
        }

        /// <summary>
        /// Called before scaling away from percent from, and saves the page's current layout as its
        /// shape for from. If this layout differs from the last recorded shape, or that shape was
        /// taken at another percent, the layout has moved since then. In that case all shapes for
        /// the page are discarded. Otherwise shapes saved for other percents stay usable.
        /// </summary>
        void Unchanged(Control root, int from) {
            foreach (TabPage page in TopPages(root).ToArray()) {
                Dictionary<int, Shape> byPercent;
                if (!shapes.TryGetValue(page, out byPercent))
                    shapes[page] = byPercent = new Dictionary<int, Shape>();
                Shape current = ShapeOf(page, from);
                Shape previous;
                if (lastShape.TryGetValue(page, out previous)
                        && (previous.Percent != from || !SameShape(previous, current))) {
                    if (byPercent.Count > 0) {
                        ShapesForgotten++;
                        ForgetReason = Why(page, previous, current);
                    }
                    byPercent.Clear();
                }
                byPercent[from] = current;
                lastShape[page] = current;
            }
        }

        internal int ShapesRestored;
        internal int ShapesForgotten;

        /// <summary>
        /// After scaling to percent, a shape saved for that percent is restored if the page holds
        /// the same controls in the same order and the owner's client size is the same; only bounds
        /// that differ are set. On a mismatch, all shapes for the page are discarded.
        /// </summary>
        void Remembered(Control root, int percent) {
            foreach (TabPage page in TopPages(root).ToArray()) {
                Dictionary<int, Shape> byPercent;
                Shape shape;
                if (!shapes.TryGetValue(page, out byPercent)
                        || !byPercent.TryGetValue(percent, out shape))
                    continue;
                Shape current = ShapeOf(page, percent);
                if (current.Window != shape.Window
                        || current.Controls.Length != shape.Controls.Length
                        || !current.Controls.SequenceEqual(shape.Controls)) {
                    ShapesForgotten++;
                    byPercent.Clear();
                } else {
                    ShapesRestored++;
                    for (int i = 0; i < shape.Controls.Length; i++)
                        if (shape.Controls[i].Bounds != shape.Bounds[i])
                            shape.Controls[i].Bounds = shape.Bounds[i];
                }
            }
        }

        /// <summary>
        /// Queues RememberNow through the owner's message queue twice, so the snapshot is taken
        /// after the layout posted by the scaling has run. Percent is captured now, and RememberNow
        /// drops the snapshot if Percent has changed by then. BeginInvoke throws
        /// InvalidOperationException once the handle is gone, and that exception is swallowed.
        /// </summary>
        void Remember(Control root) {
            if (disposed || owner.IsDisposed || !owner.IsHandleCreated)
                return;
            int percent = Percent;
            try {
                // Two message-queue turns later, once pending layout has run.
                owner.BeginInvoke((MethodInvoker)delegate {
                    try {
                        if (disposed || owner.IsDisposed)
                            return;
                        owner.BeginInvoke((MethodInvoker)delegate { RememberNow(root, percent); });
                    } catch (InvalidOperationException) { }
                });
            } catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Skipped while another pass, a language change or a redraw hold is active. Otherwise it
        /// records the settled layout as both the last shape and the shape for Percent of each top
        /// page.
        /// </summary>
        void RememberNow(Control root, int percent) {
            if (disposed || busy || languageChange || holding > 0 || percent != Percent || root.IsDisposed)
                return;
            foreach (TabPage page in TopPages(root).ToArray()) {
                Shape shape = ShapeOf(page, Percent);
                lastShape[page] = shape;
                Dictionary<int, Shape> byPercent;
                if (!shapes.TryGetValue(page, out byPercent))
                    shapes[page] = byPercent = new Dictionary<int, Shape>();
                byPercent[Percent] = shape;
            }
        }

        /// <summary>
        /// Drops every snapshot. BeginLanguageChange calls it because new texts change sizes.
        /// </summary>
        void ForgetShapes() {
            lastShape.Clear();
            shapes.Clear();
        }

        /// <summary>
        /// Builds diagnostic text naming the page, both percents, both window sizes, both control
        /// counts and the first control that differs.
        /// </summary>
        static string Why(TabPage page, Shape a, Shape b) {
            string text = page.Text + " " + a.Percent + "/" + b.Percent + " " + a.Window + "/"
                + b.Window + " " + a.Controls.Length + "/" + b.Controls.Length;
            for (int i = 0; i < Math.Min(a.Controls.Length, b.Controls.Length); i++)
                if (a.Controls[i] != b.Controls[i] || a.Bounds[i] != b.Bounds[i])
                    return text + " at " + i + " " + a.Controls[i].GetType().Name + "/"
                        + a.Controls[i].Name + " " + a.Bounds[i] + " -> " + b.Controls[i].Name + " " + b.Bounds[i];
            return text;
        }

        /// <summary>
        /// A per-type cache of the public AutoSizeMode property; a type without one caches null.
        /// standardSize is the non-public DefaultSize property, which Designed reads.
        /// </summary>
        static readonly Dictionary<Type, PropertyInfo> autoSizeModes = new Dictionary<Type, PropertyInfo>();
        static readonly PropertyInfo standardSize = typeof(Control).GetProperty("DefaultSize", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// autoBase is the 100 percent size that GrowOnlyBack restores. builtSize is the captured
        /// size of a cell filler. autoDesigned is the design size estimated by Designed.
        /// </summary>
        readonly Dictionary<Control, Size> autoBase = new Dictionary<Control, Size>();
        readonly Dictionary<Control, Size> builtSize = new Dictionary<Control, Size>();
        readonly Dictionary<Control, Size> autoDesigned = new Dictionary<Control, Size>();

        static PropertyInfo AutoSizeModeOf(Control control) {
            PropertyInfo property;
            Type type = control.GetType();
            if (!autoSizeModes.TryGetValue(type, out property))
                autoSizeModes[type] = property = type.GetProperty("AutoSizeMode", typeof(AutoSizeMode));
            return property;
        }

        /// <summary>
        /// At the 100 percent point of ScaleSteps, GrowOnly auto-sized controls are set back to
        /// their recorded base. Growth picked up at a larger percent is then not carried into the
        /// next scale.
        /// </summary>
        void GrowOnlyBack(Control root) {
            foreach (Control child in root.Controls) {
                if (!Waiting(child)) {
                    PropertyInfo property = AutoSizeModeOf(child);
                    Size recorded;
                    if (child.AutoSize && property != null && (AutoSizeMode)property.GetValue(child, null) == AutoSizeMode.GrowOnly
                        && autoBase.TryGetValue(child, out recorded) && child.Size != recorded)
                        child.Size = recorded;
                    GrowOnlyBack(child);
                }
            }
            Tick();
        }

        // A control filling a TableLayoutPanel cell: not auto-sized, or a text box.
        static bool CellFiller(Control control) {
            if (!control.AutoSize || control is TextBoxBase) {
                if (control.Dock == DockStyle.Fill)
                    return control.Parent is TableLayoutPanel;
            }
            return false;
        }

        /// <summary>
        /// Does the same as GrowOnlyBack for controls that fill a TableLayoutPanel cell, using the
        /// size recorded at capture.
        /// </summary>
        void BuiltBack(Control root) {
            foreach (Control child in root.Controls) {
                if (!Waiting(child)) {
                    if (CellFiller(child)) {
                        Size recorded;
                        if (builtSize.TryGetValue(child, out recorded) && child.Size != recorded)
                            child.Size = recorded;
                    }
                    BuiltBack(child);
                }
            }
        }

        /// <summary>
        /// Only grids in fill mode react. The first visible fill column has its FillWeight assigned
        /// again, and then the header height is recomputed for the grid's local percent.
        /// </summary>
        void FillGridResized(object sender, EventArgs args) {
            DataGridView grid = sender as DataGridView;
            if (disposed || grid == null || grid.IsDisposed
                    || grid.AutoSizeColumnsMode != DataGridViewAutoSizeColumnsMode.Fill)
                return;
            foreach (DataGridViewColumn column in grid.Columns)
                if (column.Visible && column.InheritedAutoSizeMode == DataGridViewAutoSizeColumnMode.Fill) {
                    column.FillWeight = column.FillWeight;
                    break;
                }
            GridHeads(grid, LocalPercent(grid));
        }

        void FillGridHeads(Control root, int percent) {
            DataGridView grid = root as DataGridView;
            if (grid != null && grid.AutoSizeColumnsMode == DataGridViewAutoSizeColumnsMode.Fill)
                GridHeads(grid, percent);
            foreach (Control child in root.Controls)
                if (!Waiting(child))
                    FillGridHeads(child, percent);
        }

        // The header band is at least the font's height and the scaled
        // design-time height.
        void GridHeads(DataGridView grid, int percent) {
            // Example: a font 16 px high gives content 26. A captured header of 23 at 150 percent
            // gives Ceiling(34.5) = 35. The result is the larger of the auto-resized height and
            // 35. A grid that was never captured has baseHeight 0.
            int content = (int)Math.Ceiling(grid.Font.GetHeight()) + 10;
            int baseHeight;
            gridHeaderHeights.TryGetValue(grid, out baseHeight);
            // The automatic header resize is skipped for a grid without columns.
            if (grid.Columns.Count > 0) grid.AutoResizeColumnHeadersHeight();
            grid.ColumnHeadersHeight = Math.Max(grid.ColumnHeadersHeight,
                Math.Max(content, (int)Math.Ceiling(baseHeight * percent / 100f)));
        }

        /// <summary>
        /// Asks for the preferred size with a proposal that is practically unlimited.
        /// </summary>
        static Size Preferred(Control control) {
            return control.GetPreferredSize(new Size(int.MaxValue - 1, int.MaxValue - 1));
        }

        // Buttons are measured at the given size; everything else unconstrained.
        static Size PreferredAt(Control control, Size size) {
            if (!(control is ButtonBase))
                return Preferred(control);
            Size original = control.Size;
            Control parent = control.Parent;
            // The parent's layout is suspended so the temporary resize does not move siblings. The
            // original size is put back in finally even if measuring throws, and
            // ResumeLayout(false) avoids a layout pass for a change that has been undone.
            if (parent != null)
                parent.SuspendLayout();
            try {
                if (original != size)
                    control.Size = size;
                return Preferred(control);
            } finally {
                if (control.Size != original)
                    control.Size = original;
                if (parent != null)
                    parent.ResumeLayout(false);
            }
        }

        // The 100 percent design size: a captured dimension larger than the
        // preferred size wins, otherwise it is clamped to the type's default.
        static Size Designed(Control control) {
            Size captured = control.Size;
            Size producedWidth, standard;
            try {
                producedWidth = PreferredAt(control, new Size(1, 1));
                standard = standardSize == null ? captured
                    : (Size)standardSize.GetValue(control, null);
            } catch (Exception) {
                return captured;
            }
            // Example: captured 90x23, preferred 120x23, default 75x23. The width 90 is not above
            // 120, so it becomes Min(90, 75) = 75; the height 23 is not above 23, so it becomes
            // Min(23, 23) = 23. A captured dimension above the preferred one, such as 200 against
            // 120, is kept. If measuring or reading DefaultSize throws, the captured size is
            // returned.
            return new Size(captured.Width > producedWidth.Width ? captured.Width
                    : Math.Min(captured.Width, standard.Width),
                captured.Height > producedWidth.Height ? captured.Height
                    : Math.Min(captured.Height, standard.Height));
        }

        /// <summary>
        /// Runs while the tree is at 100 percent after a language change. Children are handled
        /// first; then each GrowOnly control gets a new base, the larger of its design size and its
        /// preferred size for the new text, and is set to it. The text is recorded so
        /// SettleLanguage can measure again if the text changes later.
        /// </summary>
        void RebaseGrowOnly(Control root) {
            foreach (Control child in root.Controls)
                if (!Waiting(child))
                    RebaseGrowOnly(child);
            Size designed;
            if (root.IsDisposed || !root.AutoSize
                    || !autoDesigned.TryGetValue(root, out designed))
                return;
            PropertyInfo property = AutoSizeModeOf(root);
            if (property == null || (AutoSizeMode)property.GetValue(root, null) != AutoSizeMode.GrowOnly)
                return;
            Size measured = PreferredAt(root, designed);
            Size result = new Size(Math.Max(designed.Width, measured.Width),
                Math.Max(designed.Height, measured.Height));
            autoBase[root] = result;
            rebasedTexts[root] = root.Text;
            if (root.Size != result)
                root.Size = result;
        }

        readonly Dictionary<Control, string> rebasedTexts = new Dictionary<Control, string>();

        /// <summary>
        /// Handles controls whose text changed after RebaseGrowOnly recorded it. The table is
        /// cleared in every case, so a second call does nothing until the next language change.
        /// </summary>
        public void SettleLanguage() {
            Control[] changed = rebasedTexts.Where(row => !row.Key.IsDisposed && row.Key.Text != row.Value)
                .Select(row => row.Key).ToArray();
            bool any = rebasedTexts.Count > 0;
            rebasedTexts.Clear();
            if (disposed || busy || languageChange || !any)
                return;
            // Each control whose text changed is measured on its base font and
            // then sized for its current percentage.
            Hold hold = HoldRedraw();
            // Setting busy keeps the ControlAdded and FontChanged events raised by the resizing
            // below from starting another pass.
            busy = true;
            try {
            foreach (Control control in changed)
                if (control.AutoSize && autoDesigned.TryGetValue(control, out Size designed)
                        && fonts.TryGetValue(control, out FontState state)) {
                    int percent = LocalPercent(control);
                    Control parent = control.Parent;
                    if (parent != null)
                        parent.SuspendLayout();
                    try {
                        settingFont++;
                        try {
                            // The base font is set for the moment so that PreferredAt measures at
                            // 100 percent. settingFont keeps FontChanged out of it, and
                            // ApplyOneFont in finally restores the scaled font even if measuring
                            // throws.
                            control.Font = state.Base;
                            Size measured = PreferredAt(control, designed);
                            autoBase[control] = new Size(Math.Max(designed.Width, measured.Width),
                                Math.Max(designed.Height, measured.Height));
                        } finally {
                            settingFont--;
                            ApplyOneFont(control, percent);
                        }
                        Size baseSize = autoBase[control];
                        // Example: a base of 80x23 at 125 percent becomes Round(100) x
                        // Round(28.75), which is 100x29.
                        control.Size = new Size((int)Math.Round(baseSize.Width * percent / 100f),
                            (int)Math.Round(baseSize.Height * percent / 100f));
                    } finally {
                        if (parent != null)
                            parent.ResumeLayout(true);
                    }
                }
            if (PageRestyled != null)
                PageRestyled(this, EventArgs.Empty);
            } finally { busy = false; ReleaseRedraw(hold); }
            Remember(owner);
        }

        /// <summary>
        /// Brings one waiting page from its remembered percent to Percent. The page leaves
        /// pagePercent first so it is no longer skipped. A disposed page, or one already at
        /// Percent, stops there with false. With deferInner, hidden pages of nested tab controls
        /// are marked waiting at the same old percent, so only the visible part is scaled now. busy
        /// is saved and restored rather than cleared, since Change also calls this.
        /// </summary>
        bool RestylePage(TabPage page, bool deferInner) {
            int from;
            if (disposed || !pagePercent.TryGetValue(page, out from))
                return false;
            pagePercent.Remove(page);
            if (page.IsDisposed || from == Percent)
                return false;
            bool wasBusy = busy;
            busy = true;
            HoldTabs tabs = page.Parent as HoldTabs;
            try {
                if (deferInner)
                    MarkWaiting(page, from);
                // The page's layout at the old percent is saved before it is scaled, so returning
                // to that percent can restore it exactly.
                Unchanged(page, from);
                SuspendTree(page);
                try {
                    if (tabs != null) {
                        // While the page is scaled, the HoldTabs gets the page area the page will
                        // have at Percent, which is the current bounds times Percent/from. For
                        // example, 400x300 going from 100 to 150 gives 600x450. PageArea is
                        // cleared in finally.
                        Rectangle bounds = page.Bounds;
                        float remembered = (float)Percent / from;
                        tabs.PageArea = new Rectangle(bounds.X, bounds.Y,
                            (int)Math.Round(bounds.Width * remembered),
                            (int)Math.Round(bounds.Height * remembered));
                    }
                    ScaleSteps(page, from, Percent);
                    ApplyFonts(page, Percent);
                    ImproveRows(page, Percent);
                } finally {
                    try { ResumeTree(page); }
                    finally { if (tabs != null) tabs.PageArea = null; }
                }
                FillGridHeads(page, Percent);
                // A selected page is fitted back to its tab control's display area after scaling.
                if (tabs != null && tabs.IsHandleCreated && tabs.SelectedTab == page)
                    page.Bounds = tabs.DisplayRectangle;
            } finally { busy = wasBusy; }
            return true;
        }

        // Restyles every waiting page within the given control that is not
        // itself inside another waiting page.
        bool Flush(Control within) {
            bool any = false;
            // The key set changes with every RestylePage, so the search starts over after each
            // page. Each pass takes one page not nested inside another waiting page; once that
            // page is done, the waiting pages inside it qualify on a later pass. The loop ends
            // when no waiting page lies within.
            while (!disposed && pagePercent.Count > 0) {
                TabPage handled = null;
                foreach (TabPage page in pagePercent.Keys)
                    if ((within == null || within.Contains(page)) && !UnderWaiting(page.Parent)) {
                        handled = page;
                        break;
                    }
                if (handled == null)
                    break;
                if (RestylePage(handled, false))
                    any = true;
            }
            return any;
        }

        /// <summary>
        /// Brings every waiting page to Percent now. Listeners and the snapshot are updated only if
        /// some page actually changed.
        /// </summary>
        public void FlushDeferred() {
            if (Flush(null)) {
                if (PageRestyled != null)
                    PageRestyled(this, EventArgs.Empty);
                Remember(owner);
            }
        }

        /// <summary>
        /// Called when a page is being selected or becomes visible. A page inside another waiting
        /// page is left alone, because its outer page will mark or restyle it.
        /// </summary>
        void RestyleShown(TabPage page) {
            if (disposed || busy || languageChange || page == null
                    || !Waiting(page) || UnderWaiting(page.Parent))
                return;
            if (RestylePage(page, true)) {
                if (PageRestyled != null)
                    PageRestyled(this, EventArgs.Empty);
                Remember(page);
            }
        }

        void PageSelecting(object sender, TabControlCancelEventArgs args) {
            RestyleShown(args.TabPage);
        }

        void PageShown(object sender, EventArgs args) {
            TabPage page = (TabPage)sender;
            if (page.Visible)
                RestyleShown(page);
        }

        /// <summary>
        /// When a HoldTabs gets a new parent, its waiting pages are restyled at once.
        /// </summary>
        void TabsMoved(object sender, EventArgs args) {
            if (disposed || busy || languageChange || pagePercent.Count == 0)
                return;
            if (Flush((Control)sender)) {
                if (PageRestyled != null)
                    PageRestyled(this, EventArgs.Empty);
                Remember(owner);
            }
        }

        /// <summary>
        /// A captured page taken out of its tab control without being disposed is kept. If the
        /// percent changes while it is away, MarkDetached records it as waiting at the old percent.
        /// </summary>
        void PageDetached(object sender, ControlEventArgs args) {
            TabPage page = args.Control as TabPage;
            if (disposed || page == null || page.IsDisposed || page.Disposing
                    || page.Parent != null || !fonts.ContainsKey(page))
                return;
            detachedPages.Add(page);
        }

        void PageAttached(object sender, EventArgs args) {
            TabPage page = (TabPage)sender;
            if (page.Parent != null)
                detachedPages.Remove(page);
        }

        /// <summary>
        /// Pages that were re-attached or disposed are dropped. Detached pages that are not already
        /// waiting start waiting at from, because the surface walks cannot reach them.
        /// </summary>
        void MarkDetached(int from) {
            if (detachedPages.Count == 0)
                return;
            foreach (TabPage page in detachedPages.ToArray()) {
                if (page.IsDisposed || page.Parent != null)
                    detachedPages.Remove(page);
                else if (!pagePercent.ContainsKey(page))
                    pagePercent[page] = from;
            }
        }

        // A waiting page that is already the selected tab is restyled now.
        void RestyleMissed() {
            // MarkWaiting leaves the shown page of each HoldTabs unmarked. A page still waiting
            // from an earlier change stays waiting even when it is selected, though, and no
            // Selecting event will arrive for it.
            if (pagePercent.Count == 0)
                return;
            foreach (TabPage page in pagePercent.Keys.ToArray()) {
                TabControl tabs = page.Parent as TabControl;
                if (tabs != null && tabs.IsHandleCreated && tabs.SelectedTab == page
                        && !UnderWaiting(tabs))
                    RestylePage(page, true);
            }
        }

        // Sets only this control's font, taken from a shared cache per base
        // font and percentage.
        void ApplyOneFont(Control root, int percent) {
            FontState state;
            if (fonts.TryGetValue(root, out state)) {
                // The size uses the round-trip R format with the invariant culture, so different
                // float sizes give different keys in any locale. Example: a 9 pt regular base at
                // 150 percent gives a 13.5 pt font, reused by every control with the same base and
                // percent.
                string key = state.Base.FontFamily.Name + "|"
                    + state.Base.SizeInPoints.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + "|"
                    + (int)state.Base.Style + "|" + state.Base.GdiCharSet + "|" + percent;
                if (!displayFonts.TryGetValue(key, out state.Applied))
                    displayFonts.Add(key, state.Applied = new Font(state.Base.FontFamily,
                        state.Base.SizeInPoints * percent / 100f,
                        state.Base.Style, GraphicsUnit.Point, state.Base.GdiCharSet));
                settingFont++;
                // settingFont stays raised during the assignment so the FontChanged event that
                // follows is ignored, and it is lowered again even if the assignment throws.
                try { root.Font = state.Applied; } finally { settingFont--; }
            }
        }

        void ApplyFonts(Control root, int percent) {
            ApplyOneFont(root, percent);
            foreach (Control child in root.Controls)
                if (!Waiting(child))
                    ApplyFonts(child, percent);
            Tick();
        }

        readonly Dictionary<Control, int[]> rowHeights = new Dictionary<Control, int[]>();

        // Keeps the base row height; a height changed by someone else since
        // the last applied value becomes the new base.
        int RowBase(Control control, int current) {
            int[] recorded;
            // recorded[0] is the base and recorded[1] the value last set here, or -1 before any.
            // Example: with a base of 18, ImproveRows sets 24; if other code then sets 20, then 20
            // differs from 24 and becomes the new base.
            if (!rowHeights.TryGetValue(control, out recorded))
                rowHeights.Add(control, recorded = new[] { current, -1 });
            else if (current != recorded[1])
                recorded[0] = current;
            return recorded[0];
        }

        void RowApplied(Control control, int value) {
            int[] recorded;
            if (rowHeights.TryGetValue(control, out recorded))
                recorded[1] = value;
        }

        /// <summary>
        /// Owner-drawn combo and list boxes get an item height of at least the font height plus 4,
        /// and never less than their base. For example, a font 21 px high gives at least 25.
        /// </summary>
        void ImproveRows(Control root, int percent) {
            ComboBox combo = root as ComboBox;
            if (combo != null
                    && combo.DrawMode != DrawMode.Normal) {
                combo.ItemHeight = Math.Max(RowBase(combo, combo.ItemHeight),
                    (int)Math.Ceiling(combo.Font.GetHeight()) + 4);
                RowApplied(combo, combo.ItemHeight);
            }
            ListBox listBox = root as ListBox;
            if (listBox != null
                    && listBox.DrawMode != DrawMode.Normal) {
                listBox.ItemHeight = Math.Max(RowBase(listBox, listBox.ItemHeight),
                    (int)Math.Ceiling(listBox.Font.GetHeight()) + 4);
                RowApplied(listBox, listBox.ItemHeight);
            }
            DataGridView grid = root as DataGridView;
            if (grid != null) {
                // Grid rows aim for the font height plus 10. A row changes only when it is
                // shorter, or still has the height set on the previous pass, so a row made taller
                // by other code keeps its height.
                int height = (int)Math.Ceiling(grid.Font.GetHeight()) + 10;
                int[] recorded;
                int previous = rowHeights.TryGetValue(grid, out recorded) ? recorded[1] : -1;
                grid.RowTemplate.Height = height;
                GridHeads(grid, percent);
                foreach (DataGridViewRow row in grid.Rows)
                    if (row.Height < height || row.Height == previous)
                        row.Height = height;
                if (recorded == null)
                    rowHeights.Add(grid, new[] { 0, height });
                else
                    recorded[1] = height;
            }
            foreach (Control child in root.Controls)
                if (!Waiting(child))
                    ImproveRows(child, percent);
            Tick();
        }

        /// <summary>
        /// Moves one surface from GeometryPercent to percent. A dialog that would not fit its
        /// screen at the new size is first wrapped in a canvas, and the canvas is scaled instead of
        /// the form. In deferred mode, hidden pages are marked waiting at the old percent before
        /// scaling, so ScaleSteps skips them. Fonts and rows are applied to the whole root, then
        /// the canvas is fitted and layout resumed. Grid headers are sized last, once layout has
        /// given the grids their size.
        /// </summary>
        void ApplySurface(Surface surface, int percent, bool defer, bool oneStep) {
            if (surface.Root.IsDisposed)
                return;
            bool wasBusy = busy;
            busy = true;
            PrepareDialogCanvas(surface, percent);
            if (defer)
                MarkWaiting(surface.Root, surface.GeometryPercent);
            if (surface.GeometryPercent != percent)
                Unchanged(surface.DialogCanvas ?? surface.Root, surface.GeometryPercent);
            SuspendTree(surface.Root);
            try {
                float ratio = (float)percent / surface.GeometryPercent;
                Control measuredRoot = surface.DialogCanvas ?? surface.Root;
                if (surface.DialogCanvas != null)
                    surface.DialogCanvas.Location = Point.Empty;
                // With an unchanged percent, geometry is not touched, but fonts and rows are still
                // applied.
                if (Math.Abs(ratio - 1) > 0.0001f)
                    ScaleSteps(measuredRoot, surface.GeometryPercent, percent);
                surface.GeometryPercent = percent;
                ApplyFonts(surface.Root, percent);
                ImproveRows(surface.Root, percent);
                FitDialogCanvas(surface);
            } finally { ResumeTree(surface.Root); busy = wasBusy; }
            FillGridHeads(surface.Root, percent);
        }

        void SuspendTree(Control root) {
            root.SuspendLayout();
            foreach (Control child in root.Controls)
                if (!Waiting(child))
                    SuspendTree(child);
        }

        /// <summary>
        /// Children are resumed before their parent, each with a layout pass. Waiting pages are
        /// skipped just as SuspendTree skipped them, so every suspend has a matching resume.
        /// </summary>
        void ResumeTree(Control root) {
            foreach (Control child in root.Controls)
                if (!Waiting(child))
                    ResumeTree(child);
            root.ResumeLayout(true);
            Tick();
        }

        // Rescales every page at once.
        public void SetPercent(int percent, bool save) {
            Change(percent, save, false);
        }

        // Rescales hidden tab pages only when they are shown.
        public void RequestPercent(int percent, bool save) {
            Change(percent, save, true);
        }

        /// <summary>
        /// Normalizes the value, holds redraw, then applies the percent to the owner's font and to
        /// every surface. With defer, hidden pages wait and only waiting pages that are already
        /// selected are restyled; without it, all waiting pages are flushed. The preference is
        /// saved after the layout work. The message about a failed save is shown only after redraw
        /// has been released.
        /// </summary>
        void Change(int percent, bool save, bool defer) {
            if (disposed) return;
            percent = ReadabilityPreference.Normalize(percent);
            int from = Percent;
            bool saveFailed = false;
            Hold hold = HoldRedraw();
            // A nested call gets a hold with no windows and leaves active as it is. The outer hold
            // is restored in finally.
            Hold outer = active;
            if (hold.Windows.Count > 0) {
                active = hold;
                // If the previous change took 150 ms or more, the wait cursor is shown at once
                // instead of after the delay.
                if (lastSlow)
                    WaitCursor(hold, true);
            }
            try {
                Percent = percent;
                // Detached pages are marked at the old percent before Percent is used anywhere
                // else.
                MarkDetached(from);
                ApplyOneFont(owner, percent);
                foreach (Surface surface in surfaces.ToArray()) {
                    ApplySurface(surface, percent, defer, false);
                    Tick();
                }
                if (defer)
                    RestyleMissed();
                else
                    Flush(null);
                Tick();
                saveFailed = save && !ReadabilityPreference.Save(percent);
                RaiseChanged();
                Remember(owner);
                Tick();
            } finally {
                if (hold.Windows.Count > 0) {
                    lastSlow = hold.Clock.ElapsedMilliseconds >= 150;
                    active = outer;
                }
                ReleaseRedraw(hold);
            }
            if (saveFailed)
                Quiet.Box(ReadabilityText.P(
                    "The text size changed, but Windows could not save the display preference.",
                    "La taille du texte a changé, mais Windows n'a pas pu enregistrer la préférence d'affichage.",
                    "El tamaño del texto cambió, pero Windows no pudo guardar la preferencia.",
                    "Die Textgröße wurde geändert, aber Windows konnte die Anzeigeeinstellung nicht speichern.",
                    "文字大小已更改，但 Windows 无法保存显示设置。"),
                    "Northwind Tools");
        }

        internal bool Holding { get { return holding > 0; } }

        int holding;
        internal int Holds;
        internal int WaitCursors;
        internal long WaitCursorAt;
        Hold active;
        bool lastSlow;

        /// <summary>
        /// Only the outermost hold switches painting off; nested calls just raise the counter and
        /// get an empty hold. Each visible window with a handle, meaning the owner and each dialog
        /// surface, receives WM_SETREDRAW with 0. The same list is later handed to ReleaseRedraw.
        /// </summary>
        Hold HoldRedraw() {
            Hold hold = new Hold();
            if (holding++ > 0)
                return hold;
            var windows = new List<Control> { owner };
            foreach (Surface surface in surfaces) {
                Form form = surface.Root as Form;
                if (form != null && form != owner)
                    windows.Add(form);
            }
            foreach (Control window in windows)
                if (!window.IsDisposed && window.IsHandleCreated && IsWindowVisible(window.Handle)) {
                    DefWindowProc(window.Handle, WM_SETREDRAW, IntPtr.Zero, IntPtr.Zero);
                    hold.Windows.Add(window);
                }
            if (hold.Windows.Count > 0)
                Holds++;
            return hold;
        }

        void WaitCursor(Hold hold, bool now) {
            if (hold.Wait || hold.Windows.Count == 0
                    || (!now && hold.Clock.ElapsedMilliseconds < 150)) return;
            hold.Wait = true;
            WaitCursors++;
            WaitCursorAt = hold.Clock.ElapsedMilliseconds;
            Cursor.Current = Cursors.WaitCursor;
        }

        /// <summary>
        /// Called between the steps of long passes. Once the active hold has lasted 150 ms, the
        /// wait cursor is shown, at most once per hold.
        /// </summary>
        internal void Tick() {
            if (active != null)
                WaitCursor(active, false);
        }

        /// <summary>
        /// Handlers are invoked one at a time so Tick can run between them.
        /// </summary>
        void RaiseChanged() {
            EventHandler handler = Changed;
            if (handler == null) return;
            foreach (Delegate subscriber in handler.GetInvocationList()) {
                ((EventHandler)subscriber)(this, EventArgs.Empty);
                Tick();
            }
        }

        /// <summary>
        /// Lowers the hold count, but not below 0. Painting is switched back on for the windows
        /// this hold turned off before RedrawWindow forces a synchronous repaint of frames and
        /// children. The cursor is restored in finally even if repainting throws.
        /// </summary>
        void ReleaseRedraw(Hold hold) {
            holding = Math.Max(0, holding - 1);
            foreach (Control window in hold.Windows)
                if (!window.IsDisposed && window.IsHandleCreated)
                    DefWindowProc(window.Handle, WM_SETREDRAW,
                        (IntPtr)1, IntPtr.Zero);
            try {
                foreach (Control window in hold.Windows)
                    if (!window.IsDisposed && window.IsHandleCreated)
                        RedrawWindow(window.Handle, IntPtr.Zero, IntPtr.Zero,
                            RDW_ERASE | RDW_INVALIDATE | RDW_FRAME | RDW_ALLCHILDREN | RDW_UPDATENOW);
            } finally {
                if (hold.Wait)
                    Cursor.Current = Cursors.Default;
            }
        }

        /// <summary>
        /// Prepares for new resource texts. Waiting pages are flushed, snapshots are dropped,
        /// layout is suspended on each root, and every surface goes back to 100 percent. Controls
        /// that inherit their font have Font reset to null so they follow their parent again, while
        /// the owner keeps its own font. Fonts and geometry stay at base values until
        /// EndLanguageChange.
        /// </summary>
        public void BeginLanguageChange() {
            if (disposed) return;
            FlushDeferred();
            ForgetShapes();
            languageChange = true;
            languageLayoutRoots.Clear();
            languageLayoutRoots.Add(owner);
            // Surfaces outside the owner's tree are suspended as separate roots, because
            // suspending the owner does not reach them.
            foreach (Surface surface in surfaces.ToArray())
                if (surface.Root != owner && !owner.Contains(surface.Root))
                    languageLayoutRoots.Add(surface.Root);
            foreach (Control root in languageLayoutRoots)
                if (!root.IsDisposed)
                    SuspendTree(root);
            ApplyOneFont(owner, 100);
            foreach (Surface surface in surfaces.ToArray())
                ApplySurface(surface, 100, false, true);
            foreach (KeyValuePair<Control, FontState> state in fonts.ToArray())
                if (!state.Key.IsDisposed && state.Value.Inherited && state.Key != owner)
                    state.Key.Font = null;
        }

        /// <summary>
        /// Rebuilds base fonts in two passes. Controls with their own font take a clone of the font
        /// they now have, with the owner always counted as having its own. Then each inheriting
        /// control takes the base of its nearest ancestor that has its own font or is the owner.
        /// After that, GrowOnly sizes are rebased at 100 percent and every surface is scaled back
        /// to Percent. Layout is resumed and languageChange cleared in finally.
        /// </summary>
        public void EndLanguageChange() {
            if (disposed) return;
            // Re-read which controls inherit their font after the new
            // language's resources were applied.
            foreach (KeyValuePair<Control, FontState> row in fonts.ToArray())
                if (!row.Key.IsDisposed) {
                    PropertyDescriptor descriptor = TypeDescriptor.GetProperties(row.Key)["Font"];
                    row.Value.Inherited = row.Key != owner
                        && descriptor != null && !descriptor.ShouldSerializeValue(row.Key);
                    if (!row.Value.Inherited) {
                        Font previous = row.Value.Base;
                        row.Value.Base = (Font)row.Key.Font.Clone();
                        previous.Dispose();
                    }
                }
            // This runs after the first pass has finished, so every ancestor that has its own font
            // already holds its new base.
            foreach (KeyValuePair<Control, FontState> state in fonts.ToArray())
                if (!state.Key.IsDisposed && state.Value.Inherited) {
                    Font previous = state.Value.Base;
                    state.Value.Base = (Font)InheritedBase(state.Key).Clone();
                    previous.Dispose();
                }
            try {
                foreach (Surface surface in surfaces.ToArray())
                    if (!surface.Root.IsDisposed)
                        RebaseGrowOnly(surface.DialogCanvas ?? surface.Root);
                ApplyOneFont(owner, Percent);
                foreach (Surface surface in surfaces.ToArray())
                    ApplySurface(surface, Percent, false, true);
                RaiseChanged();
            } finally {
                foreach (Control root in languageLayoutRoots.ToArray())
                    if (!root.IsDisposed)
                        ResumeTree(root);
                languageLayoutRoots.Clear();
                languageChange = false;
            }
        }

        /// <summary>
        /// Falls back to the control's current font when no suitable ancestor is captured. The
        /// returned font belongs to a state or to the control, so the caller clones it.
        /// </summary>
        Font InheritedBase(Control control) {
            for (Control parent = control.Parent; parent != null; parent = parent.Parent) {
                FontState state;
                if (fonts.TryGetValue(parent, out state)) {
                    if (!state.Inherited || parent == owner)
                        return state.Base;
                }
            }
            return control.Font;
        }

        /// <summary>
        /// Follows the Owner chain, so a dialog owned by another dialog of the main form counts as
        /// well.
        /// </summary>
        bool OwnedByMain(Form form) {
            for (Form owned = form.Owner; owned != null; owned = owned.Owner)
                if (owned == owner)
                    return true;
            return false;
        }

        /// <summary>
        /// The form leaves the set when it is disposed, so the set does not keep disposed forms. A
        /// form that is already a surface stays one.
        /// </summary>
        public void ExcludeDialog(Form form) {
            if (form == null || disposed || !excludedDialogs.Add(form)) return;
            form.Disposed += delegate { excludedDialogs.Remove(form); };
        }

        /// <summary>
        /// Runs from the 250 ms timer and can also be called directly. It is skipped during a pass
        /// or a language change, and walks a copy of OpenForms.
        /// </summary>
        public void DiscoverDialogs() {
            if (disposed || busy || languageChange)
                return;
            foreach (Control control in Application.OpenForms.Cast<Form>().ToArray())
                if (control != owner && control.Visible && !control.IsDisposed
                        && !excludedDialogs.Contains((Form)control) && OwnedByMain((Form)control)
                        && !surfaces.Any(s => s.Root == control))
                    AddSurface(control);
        }

        /// <summary>
        /// Example: a work area of 1280x1000 with an original maximum of 0x600 gives 1280x600. An
        /// original dimension of 0 means no limit on that axis.
        /// </summary>
        static Size DialogLimit(Surface surface, Rectangle area) {
            int maxWidth = area.Width;
            int maxHeight = area.Height;
            if (surface.OriginalMaximumSize.Width > 0)
                maxWidth = Math.Min(maxWidth, surface.OriginalMaximumSize.Width);
            if (surface.OriginalMaximumSize.Height > 0)
                maxHeight = Math.Min(maxHeight, surface.OriginalMaximumSize.Height);
            return new Size(Math.Max(1, maxWidth), Math.Max(1, maxHeight));
        }

        /// <summary>
        /// Acts once per dialog, and only when the scaled form would exceed the limit. For example,
        /// a 600x500 dialog going from 100 to 200 needs 1200x1000, which does not fit a 1280x720
        /// area. All current children move into a panel sized to the client area, which takes over
        /// the form's padding. Scaling then changes the panel and not the form's frame, and the
        /// form can scroll the panel.
        /// </summary>
        void PrepareDialogCanvas(Surface surface, int percent) {
            Form form = surface.Root as Form;
            if (form == null || form == owner || surface.DialogCanvas != null)
                return;
            var area = Screen.FromControl(form).WorkingArea;
            Size limit = DialogLimit(surface, area);
            float ratio = (float)percent / surface.GeometryPercent;
            if (form.Width * ratio <= limit.Width && form.Height * ratio <= limit.Height)
                return;

            form.SuspendLayout();
            Panel canvas = new Panel { Name = "readabilityDialogCanvas",
                Size = form.ClientSize, Location = Point.Empty, Padding = form.Padding };
            canvas.SuspendLayout();
            try {
                form.AutoScrollPosition = Point.Empty;
                form.AutoScroll = false;
                form.Padding = Padding.Empty;
                // The children are copied to an array first, because moving them into the panel
                // changes form.Controls.
                Control[] children = new Control[form.Controls.Count];
                form.Controls.CopyTo(children, 0);
                canvas.Controls.AddRange(children);
                form.Controls.Add(canvas);
                surface.DialogCanvas = canvas;
            } finally {
                canvas.ResumeLayout(false);
                form.ResumeLayout(false);
            }
        }

        /// <summary>
        /// Sizes the form to its canvas plus the frame, capped at the limit, then turns AutoScroll
        /// on with the canvas size as the minimum so the rest can be scrolled. AutoScroll is off
        /// while sizing so that scrolling does not shift the canvas. MinimumSize is lowered where
        /// it exceeds the limit.
        /// </summary>
        void FitDialogCanvas(Surface surface) {
            if (surface.DialogCanvas == null)
                return;
            Form form = (Form)surface.Root;
            var area = Screen.FromControl(form).WorkingArea;
            Size limit = DialogLimit(surface, area);
            Size content = surface.DialogCanvas.Size;

            form.AutoScroll = false;
            form.AutoScrollMinSize = Size.Empty;
            surface.DialogCanvas.Location = Point.Empty;
            Size frame = new Size(form.Width - form.ClientSize.Width,
                form.Height - form.ClientSize.Height);
            form.MinimumSize = new Size(Math.Min(form.MinimumSize.Width, limit.Width),
                Math.Min(form.MinimumSize.Height, limit.Height));
            form.MaximumSize = limit;
            form.Size = new Size(Math.Min(limit.Width, content.Width + frame.Width),
                Math.Min(limit.Height, content.Height + frame.Height));
            form.AutoScroll = true;
            form.AutoScrollMinSize = content;
            // A form at -2000 or less on either axis is not moved. Otherwise, a form crossing the
            // work area is centered on the axis where it crosses.
            if (form.Left > -2000 && form.Top > -2000) {
                if (form.Left < area.Left || form.Right > area.Right)
                    form.Left = area.Left + Math.Max(0, (area.Width - form.Width) / 2);
                if (form.Top < area.Top || form.Bottom > area.Bottom)
                    form.Top = area.Top + Math.Max(0, (area.Height - form.Height) / 2);
            }
        }

        /// <summary>
        /// Stops dialog discovery, unhooks every captured control and disposes each base font. The
        /// shared display fonts are left to the owner's Disposed handler.
        /// </summary>
        public void Dispose() {
            if (disposed) return;
            disposed = true;
            dialogs.Stop();
            dialogs.Dispose();
            foreach (KeyValuePair<Control, FontState> state in fonts.ToArray()) {
                state.Key.ControlAdded -= Added;
                state.Key.FontChanged -= FontChanged;
                state.Key.Disposed -= Removed;
                DataGridView grid = state.Key as DataGridView;
                if (grid != null) grid.SizeChanged -= FillGridResized;
                Unhook(state.Key);
                state.Value.Base.Dispose();
            }
            fonts.Clear(); surfaces.Clear(); gridHeaderHeights.Clear();
            pagePercent.Clear(); detachedPages.Clear();
            rowHeights.Clear(); autoBase.Clear(); autoDesigned.Clear();
            builtSize.Clear(); rebasedTexts.Clear();
            ForgetShapes();
        }

    }
}
