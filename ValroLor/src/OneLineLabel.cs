using System;
using System.Drawing;
using System.Windows.Forms;

namespace ValroLor
{
  // One unwrapped line, cut with an end ellipsis at the label edge. While the text is cut, the full
  // text is shown as a tooltip. For captions and other one-line, non-interactive labels.
  internal class OneLineLabel : Label
  {
    /// <summary>
    /// NoPrefix together with UseMnemonic off keeps '&amp;' literal. Cut measures without
    /// EndEllipsis or VerticalCenter, so it gets the uncut width.
    /// </summary>
    protected const TextFormatFlags Flags = TextFormatFlags.SingleLine
      | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter
      | TextFormatFlags.EndEllipsis;
    private readonly ToolTip tip = new ToolTip();
    private string tipShown = "";

    public OneLineLabel()
      : base()
    {
      // With AutoSize off, the label keeps the width the layout gives it, so long text is cut
      // rather than widening the label.
      AutoSize = false;
      UseMnemonic = false;
    }

    // The text area inside the horizontal padding, at the full height.
    protected Rectangle TextRect()
    {
      Padding p = Padding;
      // Vertical padding is ignored and the line is centred in the full height. The width never
      // goes negative: width 10 with padding 12 gives 0.
      return new Rectangle(p.Left, 0,
        Math.Max(0, ClientSize.Width - Padding.Horizontal), ClientSize.Height);
    }

    public bool Cut
    {
      get
      {
        return TextRenderer.MeasureText(Text ?? "", Font, new Size(0, 0),
          TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix).Width > TextRect().Width;
      }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
      TextRenderer.DrawText(e.Graphics, Text ?? "", Font, TextRect(),
        ForeColor, Flags);
    }

    private void Tip()
    {
      // When the text is not cut, the tooltip is cleared. Comparing with tipShown avoids resetting
      // the tooltip on every size change.
      string cur = Cut ? (Text ?? "") : "";
      if (cur != tipShown)
      {
        tipShown = cur;
        tip.SetToolTip(this, cur);
      }
    }

    protected override void OnTextChanged(EventArgs e)
    {
      base.OnTextChanged(e);
      Tip();
      Invalidate();
    }

    protected override void OnSizeChanged(EventArgs e)
    {
      base.OnSizeChanged(e);
      Tip();
      Invalidate();
    }

    protected override void OnFontChanged(EventArgs e)
    {
      base.OnFontChanged(e);
      Tip();
      Invalidate();
    }

    protected override void Dispose(bool disposing)
    {
      if (disposing) tip.Dispose();
      base.Dispose(disposing);
    }
  }
}
