using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ValroLor
{
  // Flicker-free TabControl switches. A tab change picked by the user (a click on the tab strip, or
  // an arrow, Home or End key while the control has the focus) holds the control's redraw until the
  // change is done, then repaints once. On a composed desktop a snapshot of the form covers it
  // meanwhile and is taken away once the new tab has painted. Tab changes made by code stay
  // instant. Language changes get the same hold and cover through ChangeLanguage.
  internal static class TabHold
  {
    /// <summary>
    /// The same flag set is used on each release: invalidate, erase, include all children, paint
    /// now, and redraw the frame.
    /// </summary>
    private const uint RDW_INVALIDATE = 0x0001, RDW_ERASE = 0x0004, RDW_ALLCHILDREN = 0x0080,
                       RDW_UPDATENOW = 0x0100, RDW_FRAME = 0x0400;

    [DllImport("user32.dll")] private static extern IntPtr DefWindowProc(IntPtr h, int msg, IntPtr w, IntPtr l);
    [DllImport("user32.dll")] private static extern bool RedrawWindow(IntPtr h, IntPtr rect, IntPtr rgn, uint flags);
    [DllImport("user32.dll")] private static extern short GetKeyState(int key);
    [DllImport("user32.dll")] private static extern IntPtr GetFocus();
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr h);
    [DllImport("user32.dll")] private static extern IntPtr GetActiveWindow();
    [DllImport("user32.dll")] private static extern bool GetUpdateRect(IntPtr h, IntPtr r, bool erase);

    [StructLayout(LayoutKind.Sequential)]
    private struct PeekMsg { public IntPtr hwnd; public uint message; public IntPtr wParam, lParam; public uint time; public int x, y; }
    [DllImport("user32.dll")] private static extern bool PeekMessage(out PeekMsg m, IntPtr h, uint min, uint max, uint remove);
    [DllImport("user32.dll")] private static extern bool EnumChildWindows(IntPtr h, EnumProc cb, IntPtr l);
    private delegate bool EnumProc(IntPtr h, IntPtr l);
    [DllImport("gdi32.dll")] private static extern bool GdiFlush();
    [DllImport("dwmapi.dll")] private static extern int DwmIsCompositionEnabled(out bool on);
    [DllImport("dwmapi.dll")] private static extern int DwmFlush();

    /// <summary>
    /// The TabControls whose redraw is off until their posted release runs. A cover is put up only
    /// by the first one.
    /// </summary>
    private static readonly List<TabControl> held = new List<TabControl>();
    private static Cover cover;
    private static bool languageChanging;
    private static int offWaits;
    /// <summary>
    /// -1 means the message has not been read yet, 0 means it could not be read, and anything else
    /// is the message number.
    /// </summary>
    private static int reLayout = -1;

    internal static bool CoverShown { get { return cover != null && cover.On; } }
    internal static bool Holding(TabControl t) { return held.Contains(t); }

    public static void Attach(TabControl t)
    {
      t.Selecting += (sender, e) =>
      {
        // only a change the user picked on a visible control is held
        if (ByUser(t)) Hold(t);
      };
    }

    /// <summary>
    /// The high bit of the key state is set while the key is down.
    /// </summary>
    private static bool Down(int vk) { return (GetKeyState(vk) & 0x8000) != 0; }

    internal static bool Shown(TabControl t)
    {
      return t.IsHandleCreated && IsWindowVisible(t.Handle);
    }

    private static bool ByUser(TabControl t)
    {
      if (!Shown(t)) return false;
      // While the left button is down, only a press inside a tab rectangle counts as the user's
      // choice.
      if ((Control.MouseButtons & MouseButtons.Left) != 0)
      {
        Point p = t.PointToClient(Control.MousePosition);
        for (int i = 0; i < t.TabCount; i++)
        {
          if (t.GetTabRect(i).Contains(p)) return true;
        }
        return false;
      }
      // Keyboard changes count only while the control has the focus and an arrow, Home or End key
      // is down.
      return t.Focused && (Down(0x25) || Down(0x26) || Down(0x27) || Down(0x28) || Down(0x24) || Down(0x23));
    }

    internal static bool Composed()
    {
      // The catch covers systems where dwmapi.dll cannot be loaded; these are treated as not
      // composed.
      try { bool on; return DwmIsCompositionEnabled(out on) == 0 && on; }
      catch (Exception) { return false; }
    }

    // Runs a language change with the form's redraw held, or covered by a snapshot on a composed
    // desktop, and repaints the form once afterwards.
    internal static void ChangeLanguage(Form form, Action change)
    {
      // A nested call runs directly, because the outer call's hold and single repaint already
      // cover it.
      if (languageChanging || !form.IsHandleCreated || !IsWindowVisible(form.Handle)
          || form.WindowState == FormWindowState.Minimized)
      {
        // nested, hidden or minimised: nothing to hold or cover
        change();
        return;
      }
      languageChanging = true;
      IntPtr handle = form.Handle;
      Cursor cursor = Cursor.Current;
      bool redrawOff = false;
      try
      {
        if (!CoverShown && Composed())
        {
          try
          {
            if (cover == null) { cover = new Cover(); }
            cover.Put(form);
          }
          catch (Exception) { if (cover != null) cover.Off(); }
        }
        // without a cover, redraw is switched off instead
        redrawOff = !CoverShown;
        if (redrawOff) DefWindowProc(handle, 0x000B, IntPtr.Zero, IntPtr.Zero);
        Cursor.Current = Cursors.WaitCursor;
        change();
      }
      finally
      {
        languageChanging = false;
        Cursor.Current = cursor;
        // The change may recreate the form's handle. A handle other than the one held is left
        // alone.
        if (!form.IsDisposed && form.IsHandleCreated && form.Handle == handle)
        {
          if (redrawOff) DefWindowProc(handle, 0x000B, (IntPtr)1, IntPtr.Zero);
          RedrawWindow(handle, IntPtr.Zero, IntPtr.Zero, RDW_INVALIDATE | RDW_ERASE | RDW_ALLCHILDREN | RDW_UPDATENOW | RDW_FRAME);
        }
        // While a tab hold is pending, its release takes the cover off instead.
        if (held.Count == 0 && CoverShown)
        {
          offWaits = 0;
          if (!cover.PostOff()) CoverOff();
        }
      }
    }

    internal static void Hold(TabControl t)
    {
      // A control already held, or one without a handle, is ignored, so its redraw is switched off
      // only once.
      if (held.Contains(t) || !t.IsHandleCreated) return;
      Form form = t.FindForm();
      // During a language change, ChangeLanguage owns the cover, and only the first hold puts one
      // up.
      if (!languageChanging && held.Count == 0 && form != null && Composed())
      {
        try
        {
          if (cover == null) { cover = new Cover(); }
          cover.Put(form);
        }
        catch (Exception) { if (cover != null) cover.Off(); }
      }
      held.Add(t);
      DefWindowProc(t.Handle, 0x000B, IntPtr.Zero, IntPtr.Zero);
      // The release is posted twice. It then runs after the messages the selection change queues
      // now and after those they queue in turn, so the new tab is laid out before redraw returns.
      // If posting fails, the control is released at once, so redraw is never left off.
      try { t.BeginInvoke((MethodInvoker)delegate()
            {
              try { t.BeginInvoke((MethodInvoker)(() => Release(t))); }
              catch (Exception) { Release(t); }
            }); }
      catch (Exception) { Release(t); }
    }

    internal static void Release(TabControl t)
    {
      // Only a held control is released, so a second release does nothing.
      if (!held.Remove(t)) return;
      try
      {
      if (!t.IsHandleCreated) return;
      IntPtr h = t.Handle;
      DefWindowProc(h, 0x000B, (IntPtr)1, IntPtr.Zero);
      RedrawWindow(h, IntPtr.Zero, IntPtr.Zero, RDW_INVALIDATE | RDW_ERASE | RDW_ALLCHILDREN | RDW_UPDATENOW | RDW_FRAME);
      Form form = t.FindForm();
      // Paints the form's pending areas without invalidating more, including areas the tab change
      // uncovered.
      if (form != null && form.IsHandleCreated) RedrawWindow(form.Handle, IntPtr.Zero, IntPtr.Zero, RDW_ALLCHILDREN | RDW_UPDATENOW);
      // A tab change can leave the focus nowhere or on a hidden control: move it to the form's
      // active control inside this TabControl, or to the TabControl itself.
      IntPtr focused = GetFocus();
      bool lost = (focused == IntPtr.Zero && form != null && form.IsHandleCreated
                   && GetActiveWindow() == form.Handle)
                  || (focused != IntPtr.Zero && !IsWindowVisible(focused));
      if (lost)
      {
        Control c = form;
        // Follows nested containers down to the innermost active control.
        while (c is ContainerControl && ((ContainerControl)c).ActiveControl != null
               && ((ContainerControl)c).ActiveControl != c) c = ((ContainerControl)c).ActiveControl;
        if (c != null && c != form && t.Contains(c) && c.CanFocus) c.Focus();
        else if (t.CanFocus) t.Focus();
      }
      }
      finally
      {
        // This sits in finally, so the cover is also taken off after an early return or an
        // exception.
        if (held.Count == 0 && cover != null && cover.On)
        {
          ReLayoutMessage(t);
          offWaits = 0;
          if (!cover.PostOff()) CoverOff();
        }
      }
    }

    // The message a TabControl posts to itself to finish a relayout, read once from its private
    // field; 0 when it cannot be read.
    private static void ReLayoutMessage(TabControl t)
    {
      // Read once, from the first control released while a cover is up.
      if (reLayout >= 0) return;
      reLayout = 0;
      try
      {
        FieldInfo fi = typeof(TabControl).GetField("tabBaseReLayoutMessage", BindingFlags.Instance | BindingFlags.NonPublic);
        if (fi != null) reLayout = (int)fi.GetValue(t);
      }
      catch (Exception) { }
    }

    /// <summary>
    /// Figures from the last cover removal, kept for inspection.
    /// </summary>
    internal static int LastOffWaits;
    internal static int LastOffPending = -1;
    internal static bool LastOffReLayoutPending;

    // Takes the cover away once no relayout message is pending (at most 20 waits) and the form
    // has painted.
    private static void CoverOff()
    {
      if (cover == null || !cover.On || languageChanging || held.Count > 0) return;
      PeekMsg m;
      // While the TabControl's relayout message is still queued, cover removal is posted again
      // behind it, at most 20 times. After that the cover goes regardless.
      if (reLayout > 0 && offWaits < 20 && PeekMessage(out m, IntPtr.Zero, (uint)reLayout, (uint)reLayout, 0) && cover.PostOff())
      {
        offWaits++;
        return;
      }
      IntPtr frame = cover.OwnerHandle;
      int pending = 0;
      if (frame != IntPtr.Zero)
      {
        RedrawWindow(frame, IntPtr.Zero, IntPtr.Zero, RDW_ALLCHILDREN | RDW_UPDATENOW);
        // Windows still waiting to paint are only counted, for LastOffPending; they do not delay
        // removal.
        EnumChildWindows(frame, (h, l) => { if (IsWindowVisible(h) && GetUpdateRect(h, IntPtr.Zero, false)) pending++; return true; }, IntPtr.Zero);
      }
      LastOffWaits = offWaits;
      LastOffPending = pending;
      LastOffReLayoutPending = reLayout > 0 && PeekMessage(out m, IntPtr.Zero, (uint)reLayout, (uint)reLayout, 0);
      // GDI is flushed and the composition engine waited for, so the painted form is on screen
      // before the cover hides.
      GdiFlush();
      try { DwmFlush(); } catch (Exception) { /* no composition engine: the message pump is the barrier */ }
      cover.Off();
    }

    // A layer over the form's client area showing a snapshot of it. It never activates or takes
    // the mouse, and repaints from the snapshot.
    private class Cover : NativeWindow
    {
      [DllImport("user32.dll")] private static extern IntPtr GetDC(IntPtr h);
      [DllImport("user32.dll")] private static extern int ReleaseDC(IntPtr h, IntPtr dc);
      [DllImport("gdi32.dll")] private static extern bool BitBlt(IntPtr d, int x, int y, int w, int h, IntPtr s, int sx, int sy, int rop);
      [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleDC(IntPtr dc);
      [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleBitmap(IntPtr dc, int w, int h);
      [DllImport("gdi32.dll")] private static extern IntPtr SelectObject(IntPtr dc, IntPtr o);
      [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr o);
      [DllImport("gdi32.dll")] private static extern bool DeleteDC(IntPtr dc);
      [DllImport("user32.dll")] private static extern bool SetWindowPos(IntPtr h, IntPtr after, int x, int y, int cx, int cy, uint flags);
      [DllImport("user32.dll")] private static extern bool ValidateRect(IntPtr h, IntPtr r);
      [DllImport("user32.dll")] private static extern bool PostMessage(IntPtr h, int msg, IntPtr w, IntPtr l);
      private const int WM_COVER_OFF = 0xCB4B;
      private const int SRCCOPY = 0x00CC0020;
      private const uint SWP_NOSIZE = 0x01, SWP_NOMOVE = 0x02, SWP_NOZORDER = 0x04, SWP_NOREDRAW = 0x08,
                         SWP_NOACTIVATE = 0x10, SWP_SHOWWINDOW = 0x40, SWP_HIDEWINDOW = 0x80;
      private IntPtr mem, bmp, oldBmp, owner;
      private Size size, shown;
      private bool on;

      public bool On { get { return on; } }
      public IntPtr OwnerHandle { get { return owner; } }

      public bool PostOff()
      {
        return Handle != IntPtr.Zero && PostMessage(Handle, WM_COVER_OFF, IntPtr.Zero, IntPtr.Zero);
      }

      public void Put(Form form)
      {
        // A zero-sized client area, such as a minimised form, gets no cover.
        Rectangle r = form.RectangleToScreen(form.ClientRectangle);
        if (r.Width <= 0 || r.Height <= 0) return;
        // The layer belongs to one form and is recreated when a different form is covered.
        if (Handle == IntPtr.Zero || owner != form.Handle)
        {
          if (Handle != IntPtr.Zero) DestroyHandle();
          CreateHandle(new CreateParams { Style = unchecked((int)0x80000000), ExStyle = 0x08000080,
            X = r.X, Y = r.Y, Width = r.Width, Height = r.Height, Parent = form.Handle });
          owner = form.Handle;
        }
        IntPtr dc = GetDC(form.Handle);
        if (dc == IntPtr.Zero) return;
        try
        {
          if (mem == IntPtr.Zero) mem = CreateCompatibleDC(dc);
          // The snapshot bitmap only ever grows and is reused for smaller snapshots.
          if (bmp == IntPtr.Zero || size.Width < r.Width || size.Height < r.Height)
          {
            if (bmp != IntPtr.Zero) { SelectObject(mem, oldBmp); DeleteObject(bmp); }
            size = new Size(Math.Max(r.Width, size.Width), Math.Max(r.Height, size.Height));
            bmp = CreateCompatibleBitmap(dc, size.Width, size.Height);
            oldBmp = SelectObject(mem, bmp);
          }
          // the snapshot is taken before the layer is shown
          BitBlt(mem, 0, 0, r.Width, r.Height, dc, 0, 0, SRCCOPY);
        }
        finally { ReleaseDC(form.Handle, dc); }
        shown = r.Size;
        on = true;
        // A topmost form needs a topmost layer to stay covered.
        SetWindowPos(Handle, form.TopMost ? new IntPtr(-1) : IntPtr.Zero, r.X, r.Y, r.Width, r.Height,
                     SWP_NOACTIVATE | SWP_SHOWWINDOW | SWP_NOREDRAW);
        Paint();
        GdiFlush();
        try { DwmFlush(); } catch (Exception) { /* no composition engine: redraw hold sufficed */ }
      }

      private void Paint()
      {
        IntPtr dc = GetDC(Handle);
        if (dc != IntPtr.Zero)
        {
          BitBlt(dc, 0, 0, shown.Width, shown.Height, mem, 0, 0, SRCCOPY);
          ReleaseDC(Handle, dc);
        }
        // Validating stops further paint messages for the layer.
        ValidateRect(Handle, IntPtr.Zero);
      }

      public void Off()
      {
        // on is cleared first, so CoverShown is false even when the layer has no handle.
        on = false;
        if (Handle != IntPtr.Zero)
          SetWindowPos(Handle, IntPtr.Zero, 0, 0, 0, 0,
                       SWP_NOACTIVATE | SWP_HIDEWINDOW | SWP_NOSIZE | SWP_NOMOVE | SWP_NOZORDER);
      }

      protected override void WndProc(ref Message m)
      {
        switch (m.Msg)
        {
          case 0x0014: // no background erase: the snapshot covers the whole window
            m.Result = new IntPtr(1); return;
          // Without a snapshot, the layer validates without painting, so paint messages do not
          // repeat.
          case 0x000F: if (mem != IntPtr.Zero) Paint(); else ValidateRect(Handle, IntPtr.Zero); return;
          case 0x0084: m.Result = new IntPtr(-1); return; // transparent to the mouse
          case 0x0021: m.Result = new IntPtr(3); return;  // MA_NOACTIVATE, the form keeps the activation
          case WM_COVER_OFF: CoverOff(); return;
          case 0x0082: // destroyed: release the snapshot
            // Clearing the owner makes the next Put create a new layer.
            on = false; owner = IntPtr.Zero;
            if (mem != IntPtr.Zero)
            { if (bmp != IntPtr.Zero) { SelectObject(mem, oldBmp); DeleteObject(bmp); }
              DeleteDC(mem); }
            mem = bmp = oldBmp = IntPtr.Zero;
            size = Size.Empty;
            break;
        }
        base.WndProc(ref m);
      }
    }
  }
}
