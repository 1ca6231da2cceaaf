using System.Drawing;
using System.Windows.Forms;

namespace ValroLor
{
    /* Tab control whose Ctrl-Tab, Ctrl-PageDown and Ctrl-PageUp keys
     * are handed to TabHold for most-recently-used tab cycling.
     */
    internal class HoldTabs : TabControl
    {
        internal bool HideVisibleCaptionTips;
        
        // Page area to report instead of the computed one, when set.
        internal Rectangle? PageArea;

        /// <summary>
        /// Children keep their size when the control scales.
        /// </summary>
        protected override bool ScaleChildren
        { get { return false; } }

        /// <summary>
        /// A null PageArea falls back to the computed area.
        /// </summary>
        public override Rectangle DisplayRectangle
        { get { return PageArea ?? base.DisplayRectangle; } }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if ((e.KeyData & Keys.Control) != 0)
            {
                // Keys.Next and Keys.Prior are PageDown and PageUp.
                if (e.KeyCode == Keys.Tab || 
                  e.KeyCode == Keys.Next || 
                  e.KeyCode == Keys.Prior)
                {
                    // Hand over only when there is another tab to switch to and TabHold.Shown
                    // agrees for this control.
                    if (TabCount > 1 && TabHold.Shown(this))
                    { TabHold.Hold(this); }
                }
            }

            // Always runs, so the base control still sees the key after any hand-over.
            base.OnKeyDown(e);
        }
    }   

    internal class SmoothList : ListView
    {
        public SmoothList()
        {
            // Double buffering paints off-screen to avoid flicker.
            DoubleBuffered = true;
        }
    }

    internal class SmoothGrid : DataGridView
    {
        public SmoothGrid()
        {
            DoubleBuffered = true;
        }
    }
}
