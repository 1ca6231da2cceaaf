using System;
using System.Drawing;
using System.Windows.Forms;

namespace ValroLor
{
public partial class MainForm : Form
{
    /// <summary>
    /// Puts the window in tour display. The first call remembers the canvas size, and step display
    /// keeps the canvas at least that large so the page does not reflow under the spotlight; the
    /// chooser display fits the canvas to the window so every module button is in view.
    /// </summary>
    private void TourSetDisplay(bool chooser)
    {
        if (!tourDisplayCaptured)
        {
            tourCanvasMinimum = readabilityCanvas != null ? readabilityCanvas.Size : Size.Empty;
            tourDisplayCaptured = true;
        }
        tourDisplayActive = true;
        tourChooserDisplay = chooser;
        LayoutReadableCanvas();
    }

    /// <summary>
    /// Leaves tour display and lays the canvas out again at its normal size.
    /// </summary>
    private void TourRestoreDisplay()
    {
        if (!tourDisplayActive && !tourDisplayCaptured) return;
        tourDisplayActive = false;
        tourChooserDisplay = false;
        tourDisplayCaptured = false;
        tourCanvasMinimum = Size.Empty;
        LayoutReadableCanvas();
    }

    /// <summary>
    /// Scrolls every scrolling parent of the target, innermost first, so the control the tour
    /// points at is in view. The positions from before the tour are put back when it closes.
    /// </summary>
    private void TourPanTo(Control target)
    {
        if (target == null || target.IsDisposed) return;
        for (Control parent = target.Parent; parent != null && parent != this; parent = parent.Parent)
        {
            var scroll = parent as ScrollableControl;
            if (scroll != null && scroll.AutoScroll && scroll.Visible) scroll.ScrollControlIntoView(target);
        }
    }
}
}
