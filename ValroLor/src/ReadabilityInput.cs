using System;
using System.Windows.Forms;

namespace ValroLor
{
    /// <summary>
    /// Takes the text-size input of the application: Ctrl with the mouse wheel, Ctrl++ and Ctrl+-
    /// (main keyboard or keypad) and Ctrl+0. The owner decides through ours whether a message's
    /// window belongs to it; only then is the input taken and passed on as wheel notches (+1
    /// larger, -1 smaller) or as a reset.
    /// </summary>
    public sealed class ReadabilityInput : IMessageFilter, IDisposable
    {
        const int WM_KEYDOWN = 0x0100;
        const int WM_SYSKEYDOWN = 0x0104;
        const int WM_MOUSEWHEEL = 0x020A;
        const int MK_CONTROL = 0x0008;
        const int WHEEL_DELTA = 120;

        readonly Func<IntPtr, bool> ours;
        readonly Action<int> step;
        readonly Action reset;
        // Fine-grained wheels send deltas smaller than one notch; they are summed until a whole
        // notch is reached.
        int wheelRest;
        bool disposed;

        public ReadabilityInput(Func<IntPtr, bool> ours, Action<int> step, Action reset)
        {
            this.ours = ours;
            this.step = step;
            this.reset = reset;
            Application.AddMessageFilter(this);
        }

        public bool PreFilterMessage(ref Message m)
        {
            if (disposed) return false;
            if (m.Msg == WM_MOUSEWHEEL)
            {
                long w = m.WParam.ToInt64();
                if ((w & MK_CONTROL) == 0 || (Control.ModifierKeys & Keys.Alt) != 0 || !ours(m.HWnd)) { wheelRest = 0; return false; }
                wheelRest += (short)((w >> 16) & 0xFFFF);
                int notches = wheelRest / WHEEL_DELTA;
                wheelRest -= notches * WHEEL_DELTA;
                if (notches != 0) step(notches);
                return true;
            }
            if (m.Msg != WM_KEYDOWN && m.Msg != WM_SYSKEYDOWN) return false;
            Keys modifiers = Control.ModifierKeys;
            // Only Ctrl alone counts; Ctrl+Alt is AltGr on many keyboards and types characters.
            if ((modifiers & Keys.Control) == 0 || (modifiers & Keys.Alt) != 0) return false;
            Keys key = (Keys)(m.WParam.ToInt64() & 0xFFFF);
            Action action = null;
            switch (key)
            {
                case Keys.Oemplus:
                case Keys.Add:
                    action = delegate { step(1); };
                    break;
                case Keys.OemMinus:
                case Keys.Subtract:
                    action = delegate { step(-1); };
                    break;
                case Keys.D0:
                case Keys.NumPad0:
                    action = reset;
                    break;
            }
            if (action == null || !ours(m.HWnd)) return false;
            action();
            return true;
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            Application.RemoveMessageFilter(this);
        }
    }
}
