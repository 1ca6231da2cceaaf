using System;
using System.Drawing;
using System.Windows.Forms;

namespace ValroLor
{
  // A wrapping notice that stays fully readable. Its height is fitted to the wrapped text whenever
  // the text, width, font or padding changes, and a change of height relays out the parent.
  // Measuring and drawing both use WordBreak|NoPadding, so the fitted lines equal the ones shown.
  internal class NoticeLabel : Label
  {
    private const TextFormatFlags Flags =
      TextFormatFlags.WordBreak | TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix;
    private string full = "";
    /// <summary>
    /// Setting Height inside Fit raises OnSizeChanged, which would call Fit again; this flag stops
    /// that re-entry.
    /// </summary>
    private bool fitting;
    /// <summary>
    /// At most one parent relayout is queued at a time, however many heights change before it runs.
    /// </summary>
    private bool relayoutPosted;

    // The full text, shown as the tooltip; the visible Text is the caller's to shorten.
    public string FullText
    {
      get { return full; }
      set { full = value ?? ""; tip.SetToolTip(this, full); }
    }

    public string TipText { get { return tip.GetToolTip(this); } }

    // The tooltip stays up for 30 seconds.
    private readonly ToolTip tip = new ToolTip { AutoPopDelay = 30000 };
    public NoticeLabel()
      : base()
    {
      AutoSize = false;
      UseMnemonic = false;
    }

    // The text area inside the padding.
    private Rectangle TextRect()
    {
      Padding p = Padding;
      // Both sizes are kept at least 1 pixel, even when the padding exceeds the client size.
      return new Rectangle(p.Left, p.Top,
        Math.Max(1, ClientSize.Width - Padding.Horizontal),
        Math.Max(1, ClientSize.Height - Padding.Vertical));
    }

    // The size of the text wrapped to the text area's width.
    private Size Needed()
    {
      return TextRenderer.MeasureText(Text ?? "", Font, new Size(TextRect().Width, int.MaxValue),
        Flags);
    }

    // The number of wrapped lines.
    public int Lines
    {
      get
      {
        Size one = TextRenderer.MeasureText("Ag", Font, new Size(0, 0), Flags);
        int lh = one.Height;
        // Rounds to the nearest whole line: a height of 50 with a line height of 16 gives (50 + 8)
        // / 16 = 3.
        return lh > 0 ? (Needed().Height + lh / 2) / lh : 0;
      }
    }

    // True when the wrapped text is taller than the text area.
    public bool Cut
    {
      get { return Needed().Height > TextRect().Height; }
    }

    // Height becomes the wrapped text's height; a change relays out the parent.
    private void Fit()
    {
      // Fitting is skipped while the width leaves no room for text, since wrapping to nothing
      // would give a needless height.
      if (fitting || Width <= Padding.Horizontal + 1) return;
      fitting = true;
      try
      {
        int height = Needed().Height + Padding.Vertical;
        if (Height != height)
        {
          Height = height;
          Relayout();
        }
      }
      finally { fitting = false; }
    }

    // At most one queued relayout; without a handle it runs right away.
    private void Relayout()
    {
      Control parent = Parent;
      if (parent == null) return;
      // Without a handle, BeginInvoke cannot post, so the parent is laid out at once.
      if (!IsHandleCreated || IsDisposed) { parent.PerformLayout(); return; }
      if (relayoutPosted) return;
      relayoutPosted = true;
      try
      {
        // Posting moves the parent layout out of the size change that caused it.
        BeginInvoke(new Action(() =>
        {
          // The flag is cleared before the layout runs, so a height change made during that layout
          // can queue the next one.
          relayoutPosted = false;
          if (!IsDisposed && Parent != null) Parent.PerformLayout();
        }));
      }
      catch (InvalidOperationException) { relayoutPosted = false; }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
      TextRenderer.DrawText(e.Graphics, Text ?? "", Font, TextRect(), ForeColor, Flags);
    }

    protected override void OnTextChanged(EventArgs e)
    {
      base.OnTextChanged(e);
      Fit();
      Invalidate();
    }

    protected override void OnSizeChanged(EventArgs e)
    {
      base.OnSizeChanged(e);
      Fit();
      Invalidate();
    }

    protected override void OnFontChanged(EventArgs e)
    {
      base.OnFontChanged(e);
      Fit();
      Invalidate();
    }

    protected override void OnPaddingChanged(EventArgs e)
    {
      base.OnPaddingChanged(e);
      Fit();
      Invalidate();
    }

    protected override void Dispose(bool disposing)
    {
      if (disposing) tip.Dispose();
      base.Dispose(disposing);
    }
  }
}
