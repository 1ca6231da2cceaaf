using System;
using System.Windows.Forms;

namespace ValroLor
{
    /// <summary>
    /// Tells whether the person is working in the application: any key, click or wheel input on
    /// its windows within the last IdleAfterMs counts as busy. Background work that may wait
    /// (diagnostics, status checks) runs only while Idle.
    /// </summary>
    internal static class InteractionBusy
    {
        internal const int IdleAfterMs = 30000;
        static int lastInput = Environment.TickCount;
        static bool watching;

        /// <summary>
        /// Starts watching the input of the calling UI thread; repeated calls do nothing.
        /// </summary>
        internal static void Watch()
        {
            if (watching) return;
            watching = true;
            Application.AddMessageFilter(new Filter());
        }

        internal static bool Idle
        {
            get
            {
                Watch();
                // The subtraction stays right across the wrap of Environment.TickCount.
                return unchecked(Environment.TickCount - lastInput) >= IdleAfterMs;
            }
        }

        sealed class Filter : IMessageFilter
        {
            public bool PreFilterMessage(ref Message m)
            {
                // Keys (WM_KEYDOWN, WM_SYSKEYDOWN), button presses (WM_LBUTTONDOWN, WM_RBUTTONDOWN,
                // WM_MBUTTONDOWN) and the wheel (WM_MOUSEWHEEL) mark the person as busy. The
                // message itself is never taken.
                switch (m.Msg)
                {
                    case 0x0100: case 0x0104: case 0x0201: case 0x0204: case 0x0207: case 0x020A:
                        lastInput = Environment.TickCount;
                        break;
                }
                return false;
            }
        }
    }
}
