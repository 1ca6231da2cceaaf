/*
 * Restyles a Windows Forms window, and the forms it owns, into a light palette with flat buttons,
 * and writes each property back when styling is off or high contrast is on. A static registry maps
 * each form to its controller. FollowPreference either refreshes the controller of an owning form
 * or creates a new one at Load. Capture walks the control tree, records original values per
 * control in State objects, and hooks events that mark states dirty. A 200 ms timer runs Refresh,
 * which observes outside changes and then applies or restores the dirty states. The busy flag
 * stops the controller's own writes from being taken as new originals.
 */
using System;
using System.Collections.Generic;

namespace ValroLor
{
    public sealed class DesktopAppearanceController : IDisposable
    {
        /// <summary>
        /// Root form. Its disposal, seen through Removed, disposes the whole controller.
        /// </summary>
        private readonly System.Windows.Forms.Form owner;
        /// <summary>
        /// Lookup from control to its record. Each captured control appears here and in order
        /// exactly once.
        /// </summary>
        private readonly Dictionary<System.Windows.Forms.Control, State> states = new Dictionary<System.Windows.Forms.Control, State>();
        /// <summary>
        /// Capture order, with parents before their children because Capture adds a state before
        /// recursing. Forced refreshes walk this list.
        /// </summary>
        private readonly List<State> order = new List<State>();
        /// <summary>
        /// Button states, checked on every enabled refresh for style changes that raise no watched
        /// event.
        /// </summary>
        private readonly List<State> buttons = new List<State>();
        /// <summary>
        /// States waiting for the next non-forced refresh. Capture, handle creation and colour
        /// events add to it.
        /// </summary>
        private readonly HashSet<State> dirty = new HashSet<State>();
        /// <summary>
        /// Roots that Capture skips. Because Capture returns before recursing, a subtree reached
        /// through an excluded control is skipped too.
        /// </summary>
        private readonly HashSet<System.Windows.Forms.Control> excluded = new HashSet<System.Windows.Forms.Control>();
        /// <summary>
        /// Each tick runs a non-forced refresh, so controls added or changed later are picked up
        /// without an explicit call.
        /// </summary>
        private readonly System.Windows.Forms.Timer pending = new System.Windows.Forms.Timer { Interval = 200 };
        /// <summary>
        /// True only while Refresh runs. It blocks re-entry, and it makes colour events skip
        /// re-reading originals.
        /// </summary>
        private bool busy;
        private bool disposed;
        /// <summary>
        /// High-contrast setting seen on the last refresh. A change forces a full pass.
        /// </summary>
        private bool highContrast = System.Windows.Forms.SystemInformation.HighContrast;
        private static readonly System.Drawing.Color Paper = System.Drawing.Color.FromArgb(247, 248, 243);
        private static readonly System.Drawing.Color Ink = System.Drawing.Color.FromArgb(24, 28, 26);
        private static readonly System.Drawing.Color Gold = System.Drawing.Color.FromArgb(239, 183, 0);
        private static readonly System.Drawing.Color Border = System.Drawing.Color.FromArgb(220, 224, 214);
        /// <summary>
        /// One controller per form. The constructor overwrites an entry, and Dispose removes it
        /// only if it still points at that controller.
        /// </summary>
        private static readonly Dictionary<System.Windows.Forms.Form, DesktopAppearanceController> live = new Dictionary<System.Windows.Forms.Form, DesktopAppearanceController>();
        /// <summary>
        /// Buttons explicitly marked as primary. Each one is dropped when it is disposed.
        /// </summary>
        private static readonly HashSet<System.Windows.Forms.Button> marked = new HashSet<System.Windows.Forms.Button>();

        internal static int LiveCount { get { return live.Count; } }

        /// <summary>
        /// Marks the given buttons as primary, then themes the window once. If an owning form
        /// already has a live controller, that controller runs a non-forced refresh and captures
        /// the window as an owned form. Otherwise a new controller is created and enabled from the
        /// stored preference. Exceptions during theming are swallowed.
        /// </summary>
        public static void FollowPreference(System.Windows.Forms.Form window, params System.Windows.Forms.Button[] primary)
        {
            if (window == null || window.IsDisposed) return;
            if (primary != null)
                foreach (System.Windows.Forms.Button button in primary) MarkPrimary(button);
            System.EventHandler load = null;
            load = delegate
            {
                // Detaching first makes the handler run at most once, even when it is invoked
                // directly below.
                window.Load -= load;
                // A window that already has its own controller is left alone.
                if (window.IsDisposed || live.ContainsKey(window)) return;
                try
                {
                    DesktopAppearanceController controller = Themer(window);
                    if (controller != null)
                        controller.Refresh(false);
                    else
                        new DesktopAppearanceController(window).SetEnabled(DesktopAppearancePreference.Read());
                }
                catch (Exception) { }
            };
            // Once the handle exists, theming runs immediately instead of waiting for Load.
            if (window.IsHandleCreated)
                load(window, EventArgs.Empty);
            else
                window.Load += load;
        }

        /// <summary>
        /// HashSet.Add returns false for a repeat, so the Disposed cleanup is hooked only once per
        /// button.
        /// </summary>
        public static void MarkPrimary(System.Windows.Forms.Button button)
        {
            if (button == null || button.IsDisposed || !marked.Add(button)) return;
            button.Disposed += delegate { marked.Remove(button); };
        }

        /// <summary>
        /// Walks the Owner chain upward and returns the nearest owner with a live, undisposed
        /// controller. The window's own entry is not consulted.
        /// </summary>
        private static DesktopAppearanceController Themer(System.Windows.Forms.Form window)
        {
            for (System.Windows.Forms.Form owner = window.Owner; owner != null; owner = owner.Owner)
            {
                DesktopAppearanceController controller;
                if (live.TryGetValue(owner, out controller) && !controller.disposed) return controller;
            }
            return null;
        }

        public bool Enabled { get; private set; }

        /// <summary>
        /// Registers itself, replacing any earlier controller for the same form, captures the tree
        /// and starts the timer. Enabled starts false, so ticks before SetEnabled only restore, and
        /// Restore writes nothing for unmanaged values.
        /// </summary>
        public DesktopAppearanceController(System.Windows.Forms.Form owner)
        {
            if (owner == null) throw new ArgumentNullException("owner");
            this.owner = owner;
            live[owner] = this;
            Capture(owner);
            pending.Tick += Tick;
            if (!owner.IsDisposed) pending.Start();
        }

        /// <summary>
        /// Tracks one property. Original is the value set outside the controller, Applied is the
        /// last value the controller wrote, and Managed says whether the current value belongs to
        /// the controller.
        /// </summary>
        private sealed class Value<T>
        {
            public T Original;
            public T Applied;
            public bool Managed;

            public Value(T value) { Original = value; }

            /// <summary>
            /// A value that is unmanaged, or that differs from what was applied, came from
            /// elsewhere, so it becomes the new original and ownership is dropped. Example: Apply
            /// sets FlatStyle.Flat, other code sets Popup, and Observe then stores Popup as
            /// Original with Managed false.
            /// </summary>
            public void Observe(T current)
            {
                if (!Managed || !System.Collections.Generic.EqualityComparer<T>.Default.Equals(current, Applied))
                {
                    Original = current;
                    Managed = false;
                }
            }

            /// <summary>
            /// Compares against the value that ought to be in place: the applied one while managed,
            /// otherwise the original.
            /// </summary>
            public bool Different(T current)
            {
                return !System.Collections.Generic.EqualityComparer<T>.Default.Equals(current, Managed ? Applied : Original);
            }

            /// <summary>
            /// No write happens when the property already holds the desired value. It then counts
            /// as managed only if that differs from the original, so Restore has something to put
            /// back. When desired equals the original there is nothing to undo.
            /// </summary>
            public void Apply(T current, T desired, Action<T> set)
            {
                if (System.Collections.Generic.EqualityComparer<T>.Default.Equals(current, desired))
                {
                    if (!System.Collections.Generic.EqualityComparer<T>.Default.Equals(Original, desired))
                    {
                        Applied = desired;
                        Managed = true;
                    }
                    return;
                }
                set(desired);
                Applied = desired;
                Managed = true;
            }

            /// <summary>
            /// Writes the original back only for values the controller still owns.
            /// </summary>
            public void Restore(Action<T> set)
            {
                if (!Managed) return;
                set(Original);
                Managed = false;
            }
        }

        /// <summary>
        /// Colour variant that reads through TypeDescriptor, so it can tell an explicitly set
        /// colour from one inherited from the parent, where ShouldSerializeValue is false.
        /// </summary>
        private sealed class ColorValue
        {
            public System.Drawing.Color Original;
            public System.Drawing.Color Applied;
            public bool Inherited;
            public bool Managed;
            public ColorValue(System.Windows.Forms.Control control, string name) { Read(control, name); }

            public void Read(System.Windows.Forms.Control control, string name)
            {
                var property = System.ComponentModel.TypeDescriptor.GetProperties(control)[name];
                Original = (System.Drawing.Color)property.GetValue(control);
                Inherited = !property.ShouldSerializeValue(control);
                Managed = false;
            }

            /// <summary>
            /// Only a managed colour that drifted is re-read. Unmanaged colours are refreshed
            /// directly by the colour-change handlers.
            /// </summary>
            public void Observe(System.Windows.Forms.Control control, string name, System.Drawing.Color current)
            {
                if (Managed && current != Applied) Read(control, name);
            }

            /// <summary>
            /// Unlike Value&lt;T&gt;, a colour that already matches leaves Managed untouched.
            /// </summary>
            public void Apply(System.Drawing.Color current, System.Drawing.Color desired, Action<System.Drawing.Color> set)
            {
                if (current == desired) return;
                set(desired);
                Applied = desired;
                Managed = true;
            }

            /// <summary>
            /// An inherited colour is reset rather than pinned to its old value, so the control
            /// keeps following its parent.
            /// </summary>
            public void Restore(System.Windows.Forms.Control control, string name)
            {
                if (!Managed) return;
                var property = System.ComponentModel.TypeDescriptor.GetProperties(control)[name];
                if (Inherited) property.ResetValue(control);
                else property.SetValue(control, Original);
                Managed = false;
            }
        }

        /// <summary>
        /// Per-control record. The button fields exist only for Button, and Visual also exists for
        /// TabPage. They stay null elsewhere, so every use sits behind the same type checks.
        /// </summary>
        private sealed class State
        {
            public System.Windows.Forms.Control Control;
            public ColorValue Back;
            public ColorValue Fore;
            public Value<System.Windows.Forms.FlatStyle> Flat;
            public Value<bool> Visual;
            public Value<System.Drawing.Color> BorderColor;
            public Value<int> BorderSize;

            public State(System.Windows.Forms.Control control)
            {
                Control = control;
                Back = new ColorValue(control, "BackColor");
                Fore = new ColorValue(control, "ForeColor");
                var button = control as System.Windows.Forms.Button;
                if (button != null)
                {
                    Flat = new Value<System.Windows.Forms.FlatStyle>(button.FlatStyle);
                    Visual = new Value<bool>(button.UseVisualStyleBackColor);
                    BorderColor = new Value<System.Drawing.Color>(button.FlatAppearance.BorderColor);
                    BorderSize = new Value<int>(button.FlatAppearance.BorderSize);
                }
                var page = control as System.Windows.Forms.TabPage;
                if (page != null) Visual = new Value<bool>(page.UseVisualStyleBackColor);
            }

            public void Observe()
            {
                Back.Observe(Control, "BackColor", Control.BackColor);
                Fore.Observe(Control, "ForeColor", Control.ForeColor);
                var button = Control as System.Windows.Forms.Button;
                if (button != null)
                {
                    Flat.Observe(button.FlatStyle);
                    Visual.Observe(button.UseVisualStyleBackColor);
                    BorderColor.Observe(button.FlatAppearance.BorderColor);
                    BorderSize.Observe(button.FlatAppearance.BorderSize);
                }
                var page = Control as System.Windows.Forms.TabPage;
                if (page != null) Visual.Observe(page.UseVisualStyleBackColor);
            }

            public void Restore()
            {
                Back.Restore(Control, "BackColor");
                Fore.Restore(Control, "ForeColor");
                var button = Control as System.Windows.Forms.Button;
                if (button != null)
                {
                    Flat.Restore(value => button.FlatStyle = value);
                    BorderColor.Restore(value => button.FlatAppearance.BorderColor = value);
                    BorderSize.Restore(value => button.FlatAppearance.BorderSize = value);
                    Visual.Restore(value => button.UseVisualStyleBackColor = value);
                }
                var page = Control as System.Windows.Forms.TabPage;
                if (page != null) Visual.Restore(value => page.UseVisualStyleBackColor = value);
            }

            /// <summary>
            /// True when any button-only property differs from its expected value. These properties
            /// are watched by polling from Refresh because no event for them is hooked.
            /// </summary>
            public bool ButtonStyleChanged()
            {
                var button = Control as System.Windows.Forms.Button;
                return button != null && (Flat.Different(button.FlatStyle) || Visual.Different(button.UseVisualStyleBackColor) ||
                    BorderColor.Different(button.FlatAppearance.BorderColor) || BorderSize.Different(button.FlatAppearance.BorderSize));
            }
        }

        /// <summary>
        /// Walks the type hierarchy. WebBrowser and types in the WebView2 namespace are never
        /// captured, and neither are their children.
        /// </summary>
        private static bool Browser(System.Windows.Forms.Control control)
        {
            for (Type type = control.GetType(); type != (Type)null; type = type.BaseType)
                if (type.FullName != null && (type.FullName.StartsWith("Microsoft.Web.WebView2.", StringComparison.Ordinal) || type == typeof(System.Windows.Forms.WebBrowser))) return true;
            return false;
        }

        /// <summary>
        /// Skips null, disposed, excluded, already captured and browser controls. The duplicate
        /// check makes the repeated calls from Discover cheap and keeps each event subscription
        /// single. New states start dirty.
        /// </summary>
        private void Capture(System.Windows.Forms.Control control)
        {
            if (control == null || control.IsDisposed || excluded.Contains(control) || states.ContainsKey(control) || Browser(control)) return;
            var state = new State(control);
            states.Add(control, state);
            order.Add(state);
            dirty.Add(state);
            if (control is System.Windows.Forms.Button) buttons.Add(state);
            control.ControlAdded += Added;
            control.HandleCreated += Created;
            control.BackColorChanged += BackChanged;
            control.ForeColorChanged += ForeChanged;
            control.Disposed += Removed;
            foreach (System.Windows.Forms.Control child in control.Controls) Capture(child);
        }

        /// <summary>
        /// Future captures skip the control. States already captured in its subtree are dropped,
        /// which unhooks their events, and then restored. Excluding the root form disposes the
        /// controller through Removed.
        /// </summary>
        public void Exclude(System.Windows.Forms.Control control)
        {
            if (control == null || disposed || !excluded.Add(control)) return;
            control.Disposed += delegate { excluded.Remove(control); };
            // A control captured before its exclusion is released with its subtree and gets its
            // original look back.
            foreach (State state in order.ToArray())
                if (state.Control == control || control.Contains(state.Control)) { Removed(state.Control, EventArgs.Empty); if (!state.Control.IsDisposed) state.Restore(); }
        }

        /// <summary>
        /// A new child and its subtree are captured and marked dirty at once, and they are styled
        /// on the next tick.
        /// </summary>
        private void Added(object sender, System.Windows.Forms.ControlEventArgs args)
        {
            if (!disposed) Capture(args.Control);
        }

        /// <summary>
        /// Handle creation re-queues the state, because Excluded treats a TextBox without a handle
        /// differently.
        /// </summary>
        private void Created(object sender, EventArgs args)
        {
            State state;
            if (!disposed && states.TryGetValue((System.Windows.Forms.Control)sender, out state)) dirty.Add(state);
        }

        /// <summary>
        /// Always queues the state. Outside a refresh, the new colour is read as the original,
        /// which also clears Managed. For a button given a non-neutral colour, Visual's original
        /// becomes false, so a later restore writes false rather than an earlier true.
        /// </summary>
        private void BackChanged(object sender, EventArgs args)
        {
            if (disposed) return;
            State state;
            var control = (System.Windows.Forms.Control)sender;
            if (!states.TryGetValue(control, out state) || control.IsDisposed) return;
            dirty.Add(state);
            if (busy) return;
            state.Back.Read(control, "BackColor");
            var button = control as System.Windows.Forms.Button;
            if (button != null && !NeutralBackground(state.Back.Original)) state.Visual.Original = false;
        }

        /// <summary>
        /// Same as BackChanged, without the button adjustment.
        /// </summary>
        private void ForeChanged(object sender, EventArgs args)
        {
            if (disposed) return;
            State state;
            var control = (System.Windows.Forms.Control)sender;
            if (!states.TryGetValue(control, out state) || control.IsDisposed) return;
            dirty.Add(state);
            if (!busy) state.Fore.Read(control, "ForeColor");
        }

        private void Unsubscribe(System.Windows.Forms.Control control)
        {
            control.ControlAdded -= Added;
            control.HandleCreated -= Created;
            control.BackColorChanged -= BackChanged;
            control.ForeColorChanged -= ForeChanged;
            control.Disposed -= Removed;
        }

        /// <summary>
        /// Forgets a disposed or excluded control without touching its properties. Losing the root
        /// form disposes the controller.
        /// </summary>
        private void Removed(object sender, EventArgs args)
        {
            var control = (System.Windows.Forms.Control)sender;
            State state;
            if (states.TryGetValue(control, out state))
            {
                Unsubscribe(control);
                states.Remove(control);
                order.Remove(state);
                buttons.Remove(state);
                dirty.Remove(state);
            }
            if (control == owner) Dispose();
        }

        /// <summary>
        /// True when the owner appears anywhere up the form's Owner chain.
        /// </summary>
        private bool Owned(System.Windows.Forms.Form form)
        {
            for (System.Windows.Forms.Form parent = form.Owner; parent != null; parent = parent.Owner)
                if (parent == owner) return true;
            return false;
        }

        /// <summary>
        /// Recaptures the root tree, owned forms recursively, and any open form whose owner chain
        /// reaches the root. Capture's duplicate check turns repeats into no-ops.
        /// </summary>
        private void Discover()
        {
            Capture(owner);
            foreach (System.Windows.Forms.Form form in owner.OwnedForms) CaptureOwned(form);
            foreach (System.Windows.Forms.Form form in System.Windows.Forms.Application.OpenForms)
                if (form != owner && Owned(form)) Capture(form);
        }

        private void CaptureOwned(System.Windows.Forms.Form form)
        {
            Capture(form);
            foreach (System.Windows.Forms.Form child in form.OwnedForms) CaptureOwned(child);
        }

        /// <summary>
        /// Transparent, or opaque near-white grey. Example: Paper (247,248,243) has a minimum
        /// channel of 243 and a spread of 5, so it is neutral. Gold has a minimum of 0, so it is
        /// not.
        /// </summary>
        private static bool NeutralBackground(System.Drawing.Color color)
        {
            return color.A == 0 || (color.A == 255 && Math.Min(color.R, Math.Min(color.G, color.B)) >= 220 &&
                Math.Max(color.R, Math.Max(color.G, color.B)) - Math.Min(color.R, Math.Min(color.G, color.B)) <= 16);
        }

        /// <summary>
        /// Opaque pure grey no brighter than 128. Black qualifies. Ink does not, because its
        /// channels differ.
        /// </summary>
        private static bool NeutralForeground(System.Drawing.Color color)
        {
            return color.A == 255 && color.R == color.G && color.G == color.B && color.R <= 128;
        }

        /// <summary>
        /// An explicit mark wins. Otherwise the Name, or a string Tag when Name is empty, is
        /// matched against a fixed list.
        /// </summary>
        private static bool Primary(System.Windows.Forms.Button button)
        {
            if (marked.Contains(button)) return true;
            var name = string.IsNullOrEmpty(button.Name) ? button.Tag as string : button.Name;
            return name == "hotelSearch" || name == "hotelContinue" || name == "fairSearch" || name == "planFeatures";
        }

        /// <summary>
        /// Controls that are always restored instead of styled.
        /// </summary>
        private static bool Excluded(System.Windows.Forms.Control control)
        {
            var text = control as System.Windows.Forms.TextBox;
            var list = control as System.Windows.Forms.ListView;
            return control is System.Windows.Forms.CheckBox || control is System.Windows.Forms.RadioButton ||
                control is System.Windows.Forms.DataGridView || (text != null && (!text.IsHandleCreated || text.UseSystemPasswordChar || text.PasswordChar != (char)0)) ||
                (list != null && list.OwnerDraw) || control.Name == "textAccessSelection";
        }

        /// <summary>
        /// Decisions rest on Original values, not current ones, so the controller's own writes
        /// never change the outcome. Example: a button with original back (240,240,240) and black
        /// text becomes white, or Gold if primary, with Ink text. A button with coloured text is
        /// restored instead.
        /// </summary>
        private static void Apply(State state)
        {
            var control = state.Control;
            if (Excluded(control))
            {
                state.Restore();
                return;
            }
            var button = control as System.Windows.Forms.Button;
            if (button != null)
            {
                if (!NeutralBackground(state.Back.Original) || !NeutralForeground(state.Fore.Original))
                {
                    state.Restore();
                    return;
                }
                state.Back.Apply(button.BackColor, Primary(button) ? Gold : System.Drawing.Color.White, value => button.BackColor = value);
                state.Fore.Apply(button.ForeColor, Ink, value => button.ForeColor = value);
                state.Visual.Apply(button.UseVisualStyleBackColor, false, value => button.UseVisualStyleBackColor = value);
                // The flat style and border are applied only to buttons that are not AutoSize.
                if (!button.AutoSize)
                {
                    state.Flat.Apply(button.FlatStyle, System.Windows.Forms.FlatStyle.Flat, value => button.FlatStyle = value);
                    state.BorderColor.Apply(button.FlatAppearance.BorderColor, Border, value => button.FlatAppearance.BorderColor = value);
                    state.BorderSize.Apply(button.FlatAppearance.BorderSize, 1, value => button.FlatAppearance.BorderSize = value);
                }
                return;
            }
            // Containers get Paper and input controls get white, but only when their original
            // background was neutral. A TabPage also has UseVisualStyleBackColor turned off.
            bool containerSurface = control is System.Windows.Forms.Form || control is System.Windows.Forms.Panel || control is System.Windows.Forms.UserControl ||
                control is System.Windows.Forms.GroupBox || control is System.Windows.Forms.TabPage || control is System.Windows.Forms.SplitContainer || control is System.Windows.Forms.ToolStrip;
            bool inputSurface = control is System.Windows.Forms.TextBoxBase || control is System.Windows.Forms.ListBox || control is System.Windows.Forms.ListView ||
                control is System.Windows.Forms.ComboBox || control is System.Windows.Forms.UpDownBase;
            if ((containerSurface || inputSurface) && NeutralBackground(state.Back.Original))
            {
                state.Back.Apply(control.BackColor, inputSurface ? System.Drawing.Color.White : Paper, value => control.BackColor = value);
                var page = control as System.Windows.Forms.TabPage;
                if (page != null) state.Visual.Apply(page.UseVisualStyleBackColor, false, value => page.UseVisualStyleBackColor = value);
            }
            // Text turns Ink only on labels, input controls and tool strips whose original text
            // colour was neutral grey.
            if ((inputSurface || control is System.Windows.Forms.Label || control is System.Windows.Forms.ToolStrip) && NeutralForeground(state.Fore.Original))
                state.Fore.Apply(control.ForeColor, Ink, value => control.ForeColor = value);
        }

        /// <summary>
        /// Non-forced, so only dirty states and drifted buttons are processed.
        /// </summary>
        private void Tick(object sender, EventArgs args) { Refresh(false); }
        /// <summary>
        /// Forces a pass over every state, so switching off restores everything.
        /// </summary>
        public void SetEnabled(bool enabled)
        {
            if (disposed) return;
            Enabled = enabled;
            Refresh();
        }
        public void Refresh() { Refresh(true); }

        /// <summary>
        /// Runs in order: discover new controls, force a full pass on a high-contrast change, queue
        /// drifted buttons, snapshot and clear the queue, observe, then apply or restore. Re-entry
        /// from events raised by its own writes returns at once.
        /// </summary>
        private void Refresh(bool force)
        {
            if (disposed || busy || owner.IsDisposed) return;
            busy = true;
            try
            {
                Discover();
                bool highContrast = System.Windows.Forms.SystemInformation.HighContrast;
                if (highContrast != this.highContrast)
                {
                    this.highContrast = highContrast;
                    force = true;
                }
                if (Enabled)
                    foreach (State button in buttons)
                        if (!button.Control.IsDisposed && button.ButtonStyleChanged()) dirty.Add(button);
                // Copied before Clear, because writes during this pass raise events that refill
                // dirty for the next tick.
                var states = force ? order.ToArray() : new List<State>(dirty).ToArray();
                dirty.Clear();
                // The whole batch is observed before any write, so values changed elsewhere become
                // originals before the controller touches related controls.
                foreach (State state in states) if (!state.Control.IsDisposed) state.Observe();
                bool applyStyles = Enabled && !highContrast;
                foreach (State state in states)
                {
                    if (state.Control.IsDisposed) continue;
                    if (applyStyles) Apply(state);
                    else state.Restore();
                }
            }
            finally { busy = false; }
        }

        /// <summary>
        /// Stops the timer, deregisters only its own entry, unhooks events and forgets all states.
        /// Properties are not restored, so styled controls keep their current look.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            pending.Stop();
            pending.Tick -= Tick;
            pending.Dispose();
            DesktopAppearanceController registered;
            if (live.TryGetValue(owner, out registered) && registered == this) live.Remove(owner);
            foreach (State state in order.ToArray()) Unsubscribe(state.Control);
            states.Clear();
            order.Clear();
            buttons.Clear();
            dirty.Clear();
        }
    }
}
