/*
 * Two tab controls whose pages can fill the whole control body instead of the area the native
 * control leaves below its headers. GroupedWorkspaceTabs does this at all times and sends
 * Ctrl+Tab, Ctrl+Shift+Tab, Ctrl+PageUp and Ctrl+PageDown to a CycleWorkspace callback set by its
 * owner. WorkspaceSectionTabs fills the body only while ShowHeaders is false.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ValroLor
{
    internal class GroupedWorkspaceTabs : HoldTabs
    {
        private const int TcmAdjustRect = 0x1328;

        /// <summary>
        /// Called with true to cycle backward (Shift or PageUp) and false to cycle forward; its
        /// return value decides whether the key counts as handled. While it is null, both key paths
        /// below fall through to the base behaviour.
        /// </summary>
        internal Func<bool, bool> CycleWorkspace;

        // TabControl reserves tab headers and borders, so custom pages need
        // an identical full-body rectangle for their content layout.
        public override Rectangle DisplayRectangle
        {
            get { return PageArea ?? ClientRectangle; }
        }

        protected override void WndProc(ref Message m)
        {
            // Pages fill the body; the native rectangle adjustment is skipped.
            if (m.Msg == TcmAdjustRect) { m.Result = IntPtr.Zero; return; }
            base.WndProc(ref m);
        }

        protected override bool ProcessCmdKey(ref Message message, Keys data)
        {
            if (CycleWorkspace != null)
            {
                switch (data)
                {
                    case Keys.Control | Keys.Tab:
                    case Keys.Control | Keys.Shift | Keys.Tab:
                    case Keys.Control | Keys.PageUp:
                    case Keys.Control | Keys.PageDown:
                        // For these four chords the callback's result is returned directly, so the
                        // base handler never sees them. Example: Ctrl+PageUp has KeyCode PageUp
                        // and gives true (backward); Ctrl+Tab gives false (forward).
                        return CycleWorkspace((data & Keys.Shift) != 0 || (data & Keys.KeyCode) == Keys.PageUp);
                }
            }
            return base.ProcessCmdKey(ref message, data);
        }

        // The parent workspace owns this command, including Ctrl+PageUp and
        // Ctrl+PageDown. Intercept it before a focused child page can react.
        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.Control && !e.Alt && (e.KeyCode == Keys.Tab
                || e.KeyCode == Keys.PageUp || e.KeyCode == Keys.PageDown))
            {
                // If the callback is missing or returns false, the key falls through to the base
                // handler. In this path Shift only reverses Tab, not PageDown.
                if (CycleWorkspace != null && CycleWorkspace(
                    e.KeyCode == Keys.PageUp || (e.KeyCode == Keys.Tab
                    && e.Shift)))
                {
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                    return;
                }
            }
            base.OnKeyDown(e);
        }
    }

    internal class WorkspaceSectionTabs : TabControl
    {
        private const int TcmAdjustRect = 0x1328;

        private bool showHeaders = true;

        internal bool ShowHeaders
        {
            get { return showHeaders; }
            set
            {
                // Only a real change runs the restyle, relayout and resize below.
                if (showHeaders == value) return;
                showHeaders = value;
                UpdateStyles();
                PerformLayout();
                // The selected page is resized here so that it picks up the new DisplayRectangle
                // at once, with or without the header strip.
                if (SelectedTab != null) SelectedTab.Bounds = DisplayRectangle;
                Invalidate();
            }
        }

        public override Rectangle DisplayRectangle
        {
            get { return showHeaders ? base.DisplayRectangle : ClientRectangle; }
        }

        protected override void WndProc(ref Message m)
        {
            // While headers are shown, the native adjustment runs as usual and keeps the standard
            // page area.
            if (!showHeaders && m.Msg == TcmAdjustRect) { m.Result = IntPtr.Zero; return; }
            base.WndProc(ref m);
        }
    }
}
