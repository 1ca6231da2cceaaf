/*
 * Stops a scrolling panel from jumping to the focused control while a mouse button is pressed in
 * it, and lets buttons inside such panels still fire. A message filter, added once by whichever of
 * SteadyScrollPanel or SteadyClick.Attach runs first, records left, right and middle presses and
 * releases. It also records the control and screen point of the last left press. The panel reads
 * that state before scrolling, and SteadyClick compares it with a button's MouseUp.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ValroLor {

internal class SteadyScrollPanel : Panel {
    public SteadyScrollPanel() { MouseDownWatch.Install(); }
    // While a mouse button is down in this panel, keep the current scroll position instead of
    // scrolling the focused control into view.
    protected override Point ScrollToControl(Control activeControl) {
        // DisplayRectangle.Location is the panel's current scroll offset, so returning it makes
        // the base class scroll by nothing.
        if (MouseDownWatch.PressedIn(this)) return this.DisplayRectangle.Location;
        return base.ScrollToControl(activeControl);
    }
}

internal static class MouseDownWatch {
    private static bool installed;
    private static bool down;
    private static int downAt;
    [DllImport("user32.dll")] private static extern IntPtr WindowFromPoint(Point point);

    internal static Control DownControl { get; private set; }
    internal static Point DownPoint { get; private set; }

    internal static void Install() {
        if (installed) return;
        installed = true;
        // Only the first call does anything. If adding the filter throws, no filter runs, so
        // DownControl stays null and SteadyClick never raises clicks, while PressedIn still uses
        // the live button state.
        try { Application.AddMessageFilter(new Filter()); } catch (Exception) { }
    }

    internal static bool PressedIn(Control panel) {
        // The recorded flag alone counts only for 1500 ms after the press, wherever it happened.
        // After that, a button must still be held, with the window under the cursor being the
        // panel or one of its children.
        if (down && Environment.TickCount - downAt < 1500) return true;
        if (Control.MouseButtons == MouseButtons.None) return false;
        Control control = Control.FromChildHandle(WindowFromPoint(Cursor.Position));
        return control != null && (object.ReferenceEquals(control, panel) || panel.Contains(control));
    }

    private sealed class Filter : IMessageFilter {
        public bool PreFilterMessage(ref Message m) {
            switch (m.Msg) {
                case 0x201: down = true; downAt = Environment.TickCount;
                    DownControl = null;
                    try {
                        Control source = Control.FromHandle(m.HWnd);
                        long pressed = m.LParam.ToInt64();
                        // The left-button-down message packs client coordinates into lParam, x in
                        // the low 16 bits and y in the next 16. Casting each to short keeps
                        // negative values, so 0x0014000A gives (10, 20) and a low word of 0xFFFF
                        // gives x = -1.
                        Point point = new Point((int)(short)(pressed & 0xFFFF), (int)(short)((pressed >> 16) & 0xFFFF));
                        if (source != null) { DownPoint = source.PointToScreen(point); DownControl = source; }
                    } catch (Exception) { DownControl = null; }
                    break;
                case 0x204: case 0x207: down = true; downAt = Environment.TickCount; break;
                case 0x202: case 0x205: case 0x208: down = false; break;
            }
            return false;
        }
    }
}

internal static class SteadyClick {
    internal static void Attach(Button button) {
        MouseDownWatch.Install();
        bool clicked = false;
        button.MouseDown += delegate { clicked = false; };
        button.Click += delegate { clicked = true; };
        button.MouseUp += delegate(object sender, MouseEventArgs e) {
            // Act on a press that started on this button, not on one the panel scrolled under the pointer.
            if (e.Button != MouseButtons.Left || clicked || button.IsDisposed || !button.IsHandleCreated || !button.Enabled || !button.Visible) return;
            // clicked is set by Click, so if the normal click already ran since MouseDown this
            // does nothing. Otherwise the recorded left press must have landed on this very
            // button.
            if (!object.ReferenceEquals(MouseDownWatch.DownControl, button)) return;
            // The mouse button must have come down and gone up on this button, with no real drag in between.
            Point up = button.PointToScreen(e.Location);
            Point pressed = MouseDownWatch.DownPoint;
            Size drag = SystemInformation.DragSize;
            // With a drag size of 4 by 4, a press at (100, 200) and a release at (103, 197) raise
            // the click, while a release at (106, 200) does not.
            if (Math.Abs(up.X - pressed.X) <= drag.Width && Math.Abs(up.Y - pressed.Y) <= drag.Height) {
                clicked = true;
                button.PerformClick();
            }
        };
    }
}

}
