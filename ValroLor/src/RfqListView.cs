/*
 * Extends the WinForms ListView for the case where its managed row list holds more rows than the
 * native control shows. Before a WM_DESTROY, and on Dispose, it compares the two counts and trims
 * or clears the managed rows when they differ. If destroying still throws a
 * NullReferenceException, it empties ListView's private row fields by reflection and finishes with
 * default processing. Virtual mode is left alone throughout.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ValroLor
{
    internal sealed class RfqListView : ListView
    {
        /// <summary>
        /// Private ListView fields are looked up by name. When a lookup finds nothing, the field is
        /// null and the steps that use it are skipped.
        /// </summary>
        private static readonly FieldInfo ItemCount =
            typeof(ListView).GetField("itemCount", BindingFlags.NonPublic | BindingFlags.Instance);
        private static readonly FieldInfo SavedItems =
            typeof(ListView).GetField("listItemsArray", BindingFlags.NonPublic | BindingFlags.Instance);
        private const int WM_DESTROY = 0x0002;
        private const int LVM_GETITEMCOUNT = 0x1004;

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Turns true once any mismatch or failed check has been handled, and nothing here resets
        /// it.
        /// </summary>
        internal bool Resynchronized { get; private set; }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg != WM_DESTROY || VirtualMode)
            {
                base.WndProc(ref m);
                return;
            }
            // .NET destroys its rows after Windows has destroyed the list. VirtualMode stores
            // its items elsewhere, so stale rows are removed before that destruction starts.
            Resynchronize(RecreatingHandle ? "recreating" : "closing");
            try
            {
                base.WndProc(ref m);
            }
            catch (NullReferenceException ex)
            {
                // Emptying the saved rows and zeroing the count leaves no rows for later code to
                // read, then DefWndProc still completes the destroy.
                Resynchronized = true;
                try
                {
                    if (SavedItems != null)
                    {
                        SavedItems.SetValue(this, new ArrayList());
                    }
                    if (ItemCount != null)
                    {
                        ItemCount.SetValue(this, 0);
                    }
                }
                catch (Exception)
                {
                }
                ErrorLog.Write(ex, "list close corrected (" + Name + ")");
                DefWndProc(ref m);
            }
        }

        protected override void Dispose(bool disposing)
        {
            // The list is about to be destroyed; stale rows cannot cause a later destroy failure.
            if (disposing && !VirtualMode)
            {
                Resynchronize("disposing");
            }
            base.Dispose(disposing);
        }

        internal bool RowsReadable()
        {
            if (!IsHandleCreated || VirtualMode)
            {
                return true;
            }
            int count = Items.Count;
            // Fewer native rows than managed ones, or any null row, means the two are out of step.
            // Without a handle, or in virtual mode, there is nothing to compare.
            if ((int)SendMessage(Handle, LVM_GETITEMCOUNT, IntPtr.Zero, IntPtr.Zero) < count)
            {
                return false;
            }
            for (int i = 0; i < count; i++)
            {
                if (Items[i] == null)
                {
                    return false;
                }
            }
            return true;
        }

        private void Resynchronize(string when)
        {
            try
            {
                if (RowsReadable())
                {
                    return;
                }
                Resynchronized = true;
                int shown = (int)SendMessage(Handle, LVM_GETITEMCOUNT, IntPtr.Zero, IntPtr.Zero);
                int counted = Items.Count;
                ErrorLog.Write(new InvalidOperationException("List rows out of step while " + when + ": .NET counts " + counted + ", Windows shows " + shown + " (" + Name + ")"),
                    "list check");
                // For example, if .NET counts 5 and Windows shows 3, a recreate lowers the private
                // count to 3. Closing or disposing clears every row instead.
                if (when == "recreating")
                {
                    if (ItemCount != null && shown >= 0 && shown < counted)
                    {
                        ItemCount.SetValue(this, shown);
                    }
                }
                else
                {
                    Items.Clear();
                }
            }
            catch (Exception ex)
            {
                // Out-of-memory errors are passed on. Any other failure is absorbed and recorded
                // only in Resynchronized, so a check does not stop the list from closing.
                if (ex is OutOfMemoryException)
                {
                    throw;
                }
                Resynchronized = true;
            }
        }
    }
}
