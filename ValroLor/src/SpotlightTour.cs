/*
 * Runs an overlay with two modes: while tab is null it is the chooser, in which Light measures
 * every tab and the form paints those rectangles and takes clicks on them; once a tab is chosen,
 * ShowStep walks its steps and target holds the rectangle to frame. The display paths of
 * ShowChooser, Choose and ShowStep all end in Arrange, which sizes the card from its texts, places
 * it against the target or the lit tabs, and rebuilds the window region. The 250 ms timer and the
 * owner's Move and Resize events all go through Follow. Follow calls Arrange again only when the
 * owner area, the target or the lit rectangles have changed. Start must be called to show the
 * form, and closing stops the timer and unhooks the owner events.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ValroLor
{
    /// <summary>
    /// A guided tour over the owner window. It first offers the tabs to choose from (each tab is
    /// lit over its own place), then walks the chosen tab's steps one by one, framing each target
    /// and explaining it on a card beside it. The form covers the owner's client area, but its
    /// region holds only the card, the frame and the lit tabs, so the rest of the owner stays
    /// visible and usable. Bounds from the tabs and steps are in the owner's client coordinates.
    /// The tour closes itself as soon as allowed() turns false.
    /// </summary>
    internal sealed class SpotlightTour : Form
    {
        /// <summary>
        /// Width of the ring drawn around the target. The ring runs from 2 to Frame + 2 pixels
        /// outside it, so a target at (50,50,100,40) gets a ring between (48,48,104,44) and
        /// (45,45,110,50).
        /// </summary>
        const int Frame = 3;
        /// <summary>
        /// Space between the card and its anchor, and the margin the card keeps from the form's
        /// edges.
        /// </summary>
        const int Gap = 10;
        static readonly Color Accent = Color.FromArgb(230, 126, 34);
        static readonly Color Glow = Color.FromArgb(255, 236, 179);

        readonly Form owner;
        readonly List<SpotlightTab> tabs;
        readonly Func<bool> allowed;
        readonly Func<string, string> text;
        readonly Panel card;
        readonly Label counter, title, body;
        readonly Button back, next, close;
        /// <summary>
        /// Polls four times a second, because targets can move and allowed() can change without
        /// raising any event here.
        /// </summary>
        readonly Timer watch = new Timer { Interval = 250 };
        /// <summary>Runs each time the tab chooser is shown, so the owner can show every tab.</summary>
        public Action PrepareChooser;

        SpotlightTab tab;
        IList<SpotlightStep> steps;
        /// <summary>
        /// -1 together with a null steps list means no step is shown, so CurrentTarget returns
        /// Rectangle.Empty.
        /// </summary>
        int index = -1;
        Rectangle target = Rectangle.Empty;
        /// <summary>
        /// Holds only the tabs whose bounds were not empty, in tab order. It is filled only in
        /// chooser mode and drives hit testing, the region and painting.
        /// </summary>
        readonly List<KeyValuePair<SpotlightTab, Rectangle>> lit = new List<KeyValuePair<SpotlightTab, Rectangle>>();
        /// <summary>
        /// Last owner client area in screen coordinates, which Follow compares against to detect
        /// moves and resizes.
        /// </summary>
        Rectangle ownerArea = Rectangle.Empty;
        /// <summary>
        /// Set on close so timer ticks or owner events that are already queued do nothing.
        /// </summary>
        bool closing;

        public SpotlightTour(Form owner, List<SpotlightTab> tabs, Func<bool> allowed, Func<string, string> text)
        {
            this.owner = owner;
            // The null defaults are no tabs, always allowed, and a text lookup that returns the
            // key itself.
            this.tabs = tabs ?? new List<SpotlightTab>();
            this.allowed = allowed ?? (() => true);
            this.text = text ?? (k => k);
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            KeyPreview = true;
            // The accent back colour is what colours the target frame, because the ring region
            // shows only the form background.
            BackColor = Accent;
            Font = owner.Font;
            Text = this.text("menu");
            Owner = owner;

            card = new Panel { BackColor = Color.White, Padding = new Padding(12), BorderStyle = BorderStyle.FixedSingle };
            counter = new Label { AutoSize = false, ForeColor = Accent, UseMnemonic = false, Font = new Font(Font, FontStyle.Bold) };
            title = new Label { AutoSize = false, UseMnemonic = false, Font = new Font(Font.FontFamily, Font.Size * 1.15f, FontStyle.Bold) };
            body = new Label { AutoSize = false, UseMnemonic = false };
            back = new Button { AutoSize = true, FlatStyle = FlatStyle.System };
            next = new Button { AutoSize = true, FlatStyle = FlatStyle.System };
            close = new Button { AutoSize = true, FlatStyle = FlatStyle.System };
            back.Click += delegate { Back(); };
            next.Click += delegate { Next(); };
            close.Click += delegate { Close(); };
            card.Controls.AddRange(new Control[] { counter, title, body, back, next, close });
            Controls.Add(card);
            // Escape closes the tour through the close button.
            CancelButton = close;

            // KeyPreview lets the arrow keys reach this handler before the focused button. They
            // act only while their button is visible, so in the chooser they do nothing.
            KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Right && next.Visible) { Next(); e.Handled = true; }
                else if (e.KeyCode == Keys.Left && back.Visible) { Back(); e.Handled = true; }
            };
            MouseClick += (s, e) =>
            {
                // Only the lit tabs of the chooser lie outside the card and take clicks.
                if (tab != null) return;
                // The form's client coordinates match the owner's client coordinates, because
                // Bounds is set to the owner's client area on screen.
                foreach (var item in lit)
                    if (item.Value.Contains(e.Location)) { Choose(item.Key); return; }
            };
            watch.Tick += delegate { Follow(); };
            owner.Move += OwnerChanged;
            owner.Resize += OwnerChanged;
            FormClosed += delegate
            {
                closing = true;
                watch.Stop();
                owner.Move -= OwnerChanged;
                owner.Resize -= OwnerChanged;
            };
            Disposed += delegate { watch.Dispose(); };
        }

        protected override bool ShowWithoutActivation { get { return false; } }

        /// <summary>Shows the tour over its owner, starting with the tab chooser.</summary>
        public void Start()
        {
            // Throws instead of showing, so the caller has to handle a refused start.
            if (!allowed()) throw new UnauthorizedAccessException(text("denied"));
            ownerArea = OwnerArea();
            // Bounds are set before the chooser is laid out, so Arrange works with the final
            // ClientSize.
            Bounds = ownerArea;
            ShowChooser();
            Show(owner);
            watch.Start();
        }

        void OwnerChanged(object sender, EventArgs e) { Follow(); }

        Rectangle OwnerArea()
        {
            // Returns empty while the owner has no handle.
            return owner.IsDisposed || !owner.IsHandleCreated ? Rectangle.Empty : owner.RectangleToScreen(owner.ClientRectangle);
        }

        /// <summary>
        /// Keeps the tour on its owner: it closes when access is gone, hides while the owner is
        /// minimized, and follows moves, resizes and targets that shift.
        /// </summary>
        void Follow()
        {
            if (closing || IsDisposed) return;
            if (owner.IsDisposed || !allowed()) { Close(); return; }
            // A minimized or hidden owner only hides the tour. Returning here skips measuring and
            // layout until it is back.
            if (owner.WindowState == FormWindowState.Minimized || !owner.Visible)
            {
                if (Visible) Hide();
                return;
            }
            if (!Visible) Show(owner);
            Rectangle area = OwnerArea();
            bool moved = area != ownerArea;
            ownerArea = area;
            if (moved) Bounds = area;
            Rectangle now = CurrentTarget();
            // && binds tighter than ||, so LitChanged runs only in chooser mode and only when
            // neither the area nor the target has changed.
            if (moved || now != target || tab == null && LitChanged())
            {
                target = now;
                // The tabs are re-measured before Arrange, so the region and painting use the new
                // rectangles.
                if (tab == null) Light();
                Arrange();
            }
        }

        Rectangle CurrentTarget()
        {
            if (tab == null || steps == null || index < 0 || index >= steps.Count) return Rectangle.Empty;
            return Measure(steps[index].Bounds);
        }

        /// <summary>
        /// Controls that are disposed or not ready give an empty rectangle instead of throwing,
        /// which drops the frame for that target.
        /// </summary>
        static Rectangle Measure(Func<Rectangle> bounds)
        {
            if (bounds == null) return Rectangle.Empty;
            try { return bounds(); }
            catch (ObjectDisposedException) { return Rectangle.Empty; }
            catch (InvalidOperationException) { return Rectangle.Empty; }
        }

        bool LitChanged()
        {
            var now = tabs.Select(t => Measure(t.Bounds)).ToList();
            // Tabs that were not lit yield Rectangle.Empty here, so both lists line up tab by tab.
            // A tab that stays hidden therefore compares equal.
            var was = tabs.Select(t => lit.Where(l => l.Key == t).Select(l => l.Value).FirstOrDefault()).ToList();
            return !now.SequenceEqual(was);
        }

        void Light()
        {
            lit.Clear();
            foreach (SpotlightTab t in tabs)
            {
                Rectangle r = Measure(t.Bounds);
                // Tabs with empty bounds are neither painted nor clickable.
                if (!r.IsEmpty) lit.Add(new KeyValuePair<SpotlightTab, Rectangle>(t, r));
            }
        }

        void ShowChooser()
        {
            // A null tab switches back to chooser mode, so MouseClick takes clicks again and
            // Follow tracks the tab rectangles.
            tab = null; steps = null; index = -1; target = Rectangle.Empty;
            // Runs before Light, so tabs that this callback reveals are measured.
            if (PrepareChooser != null) PrepareChooser();
            Light();
            counter.Text = "";
            title.Text = text("chooseTitle");
            body.Text = text("chooseBody");
            back.Visible = false;
            next.Visible = false;
            close.Text = text("close");
            Arrange();
        }

        void Choose(SpotlightTab chosen)
        {
            if (!allowed()) { Close(); return; }
            tab = chosen;
            // Clearing lit removes the tab rectangles from the region and from click handling
            // while a tab is open.
            lit.Clear();
            IList<SpotlightStep> built;
            // A refusal thrown while building the steps is handled like a tab with no steps. Null
            // entries are dropped on the next line.
            try { built = chosen.Steps == null ? null : chosen.Steps(); }
            catch (UnauthorizedAccessException) { built = null; }
            steps = built == null ? null : built.Where(s => s != null).ToList();
            if (steps == null || steps.Count == 0)
            {
                // The module cannot be read with the current rights: say so and offer the way
                // back to the chooser.
                steps = null; index = -1; target = Rectangle.Empty;
                counter.Text = "";
                title.Text = chosen.Title ?? "";
                body.Text = text("unavailable");
                // With steps null, Back returns to the chooser.
                back.Text = text("back"); back.Visible = true;
                next.Visible = false;
                Arrange();
                return;
            }
            ShowStep(0);
        }

        void ShowStep(int i)
        {
            if (!allowed()) { Close(); return; }
            index = i;
            SpotlightStep step = steps[i];
            // When Allowed is false or Prepare is refused, the step still counts but its target is
            // empty and the body shows the emptyTarget text.
            bool shown = step.Allowed == null || step.Allowed();
            if (shown && step.Prepare != null)
            {
                try { step.Prepare(); }
                catch (UnauthorizedAccessException) { shown = false; }
            }
            target = shown ? Measure(step.Bounds) : Rectangle.Empty;
            // The format gets the 1-based position and the total, so index 2 of 5 steps passes 3
            // and 5.
            counter.Text = string.Format(text("step"), i + 1, steps.Count);
            title.Text = step.Title ?? "";
            body.Text = target.IsEmpty ? text("emptyTarget") : step.Text ?? "";
            back.Text = text("back"); back.Visible = true;
            // On the last step the button reads done, and Next then returns to the chooser.
            next.Text = i + 1 < steps.Count ? text("next") : text("done");
            next.Visible = true;
            close.Text = text("close");
            Arrange();
        }

        void Next()
        {
            // With no steps, as in the chooser or the unavailable view, Next does nothing.
            if (steps == null) return;
            if (index + 1 < steps.Count) ShowStep(index + 1);
            else ShowChooser();
        }

        void Back()
        {
            // Back from the first step, or with no steps, goes to the chooser.
            if (steps != null && index > 0) ShowStep(index - 1);
            else ShowChooser();
        }

        /// <summary>
        /// Lays out the card beside the target (below it when there is room, otherwise above,
        /// otherwise in the lower right corner) and sets the region to the card, the frame
        /// around the target and the lit tabs.
        /// </summary>
        void Arrange()
        {
            if (IsDisposed) return;
            Size area = ClientSize;
            // A third of the width, at least 300, but capped at the width minus both gaps and
            // never below 200. For example, 1200 gives 400, 500 gives 300, and 250 gives 230.
            int width = Math.Min(Math.Max(300, area.Width / 3), Math.Max(200, area.Width - 2 * Gap));
            // Takes off the 24 pixels of padding and 2 for the FixedSingle border, so 400 leaves
            // 374.
            int inner = width - card.Padding.Horizontal - 2;
            int y = card.Padding.Top;
            Size measured;
            counter.Visible = counter.Text.Length > 0;
            if (counter.Visible)
            {
                measured = TextRenderer.MeasureText(counter.Text, counter.Font);
                counter.SetBounds(card.Padding.Left, y, inner, measured.Height);
                y += measured.Height + 4;
            }
            // A proposed height of 0 lets the text wrap at the inner width and grow downward.
            measured = TextRenderer.MeasureText(title.Text, title.Font, new Size(inner, 0), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
            title.SetBounds(card.Padding.Left, y, inner, measured.Height);
            y += measured.Height + 6;
            measured = TextRenderer.MeasureText(body.Text, body.Font, new Size(inner, 0), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
            body.SetBounds(card.Padding.Left, y, inner, measured.Height);
            y += measured.Height + 10;
            int x = card.Padding.Left;
            int buttonHeight = 0;
            foreach (Button button in new[] { back, next, close })
            {
                if (!button.Visible) continue;
                Size size = button.GetPreferredSize(Size.Empty);
                button.SetBounds(x, y, size.Width, size.Height);
                x += size.Width + 6;
                buttonHeight = Math.Max(buttonHeight, size.Height);
            }
            int height = y + buttonHeight + card.Padding.Bottom + 2;

            Rectangle anchor = target;
            // In the chooser there is no target, so the card is placed against the union of the
            // lit tabs.
            if (anchor.IsEmpty && lit.Count > 0)
                anchor = lit.Select(l => l.Value).Aggregate(Rectangle.Union);
            Point place;
            if (anchor.IsEmpty)
                place = new Point((area.Width - width) / 2, (area.Height - height) / 2);
            else
            {
                // Keeps the card at least Gap inside the right edge. With an area 1200 wide, a
                // card 400 wide and an anchor at 1000, left becomes 790.
                int left = Math.Max(Gap, Math.Min(anchor.Left, area.Width - width - Gap));
                if (anchor.Bottom + Gap + height <= area.Height) place = new Point(left, anchor.Bottom + Gap);
                else if (anchor.Top - Gap - height >= 0) place = new Point(left, anchor.Top - Gap - height);
                else place = new Point(Math.Max(0, area.Width - width - Gap), Math.Max(0, area.Height - height - Gap));
            }
            card.Bounds = new Rectangle(place, new Size(width, height));

            // The region is in client coordinates. Outside it the form neither paints nor takes
            // the mouse, so those clicks reach the owner.
            var region = new Region(card.Bounds);
            if (!target.IsEmpty)
            {
                Rectangle outer = Rectangle.Inflate(target, Frame + 2, Frame + 2);
                var ring = new Region(outer);
                ring.Exclude(Rectangle.Inflate(target, 2, 2));
                region.Union(ring);
                ring.Dispose();
            }
            foreach (var item in lit) region.Union(item.Value);
            // The previous region is disposed only after the new one is in place.
            Region old = Region;
            Region = region;
            if (old != null) old.Dispose();
            // Invalidate repaints the lit tabs at their new rectangles.
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            foreach (var item in lit)
            {
                Rectangle r = item.Value;
                using (var fill = new SolidBrush(Glow)) e.Graphics.FillRectangle(fill, r);
                // The 2-pixel border is inset by one pixel so the whole stroke stays inside the
                // tab rectangle and therefore inside the region.
                using (var pen = new Pen(Accent, 2)) e.Graphics.DrawRectangle(pen, r.X + 1, r.Y + 1, r.Width - 2, r.Height - 2);
                TextRenderer.DrawText(e.Graphics, item.Key.Title ?? "", Font, r, Color.Black,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Dispose also unhooks the owner events, for a form disposed without closing.
                // Removing a handler that is already gone does nothing.
                watch.Stop();
                owner.Move -= OwnerChanged;
                owner.Resize -= OwnerChanged;
            }
            base.Dispose(disposing);
        }
    }
}
