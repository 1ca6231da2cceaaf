/*
 * Shows the finder's results summary on a one-line label. SetCounts stores the two count strings
 * and repaints. DisplayedCaption chooses the plain Text, the counts joined on one line, or the
 * counts on two lines, and OnPaint draws its choice.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ValroLor
{
  // The finder's results summary. While the caption is cut, the two counts are shown on one line
  // joined by a dot, or on two lines when that line does not fit either.
  internal class FinderStatusLabel : OneLineLabel
  {
    private const TextFormatFlags MeasureFlags = TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix;
    private string parts = "", machines = "";
    private int TextWidth(string value)
    {
      return TextRenderer.MeasureText(value, Font, new Size(0, 0), MeasureFlags).Width;
    }
    internal int CompactMinimumWidth
    {
      // The width the two-line form needs: the wider count plus the horizontal padding, or 0 while
      // no counts are set.
      get { return parts == "" ? 0 : Padding.Horizontal + Math.Max(TextWidth(parts), TextWidth(machines)); }
    }
    internal void SetCounts(string partsText, string machinesText)
    {
      parts = partsText;
      machines = machinesText;
      Invalidate();
    }
    internal string DisplayedCaption
    {
      get
      {
        // Without counts, or while the caption fits uncut, the base label's own text and drawing
        // apply.
        if (parts == "" || !Cut) return Text;
        string one = parts + " · " + machines;
        return TextWidth(one) <= TextRect().Width ? one : parts + Environment.NewLine + machines;
      }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
      string text = DisplayedCaption;
      if (text == Text) { base.OnPaint(e); return; }
      Rectangle r = TextRect();
      if (text.IndexOf('\n') < 0)
      {
        TextRenderer.DrawText(e.Graphics, text, Font, r, ForeColor, Flags);
        return;
      }
      int lineHeight = TextRenderer.MeasureText("Ag", Font, new Size(0, 0), MeasureFlags).Height;
      // Centres the two lines vertically. A 40-pixel area with 15-pixel lines starts 5 pixels
      // down, and an area shorter than two lines starts at its top.
      Rectangle line = new Rectangle(r.X, r.Y + Math.Max(0, (r.Height - lineHeight * 2) / 2),
        r.Width, lineHeight);
      TextRenderer.DrawText(e.Graphics, parts, Font, line, ForeColor, Flags);
      line.Offset(0, lineHeight);
      TextRenderer.DrawText(e.Graphics, machines, Font, line, ForeColor, Flags);
    }
  }
}
