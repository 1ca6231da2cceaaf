/*
 * A Windows Forms control that draws one numeric series under a word-wrapped heading, as
 * horizontal bars when Bars is true and as a line chart otherwise. Callers fill the parallel
 * Labels and Values lists and set Heading and Bars, and OnPaint reads them directly on each
 * repaint. ClearSeries empties both lists and repaints. Adding items to the lists does not trigger
 * a repaint by itself, since List<T> raises no change events.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ValroLor
{
    public sealed class BusinessAnalyticsChart : Control
    {
        /// <summary>
        /// Labels is read by the same index as Values. Bar mode reads Labels[i] for each row it
        /// draws, so it needs a label for each of those rows.
        /// </summary>
        public readonly List<string> Labels = new List<string>();
        public readonly List<decimal> Values = new List<decimal>();
        public string Heading = "";
        public bool Bars;

        public BusinessAnalyticsChart()
        {
            // ResizeRedraw repaints the whole chart on every resize, because all positions scale
            // with Width and Height. Double buffering keeps those repaints from flickering.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);
            BackColor = SystemColors.Window;
            ForeColor = SystemColors.WindowText;
            MinimumSize = new Size(220, 160);
            TabStop = false;
        }

        public void ClearSeries()
        {
            Labels.Clear();
            Values.Clear();
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            using (SolidBrush brush = new SolidBrush(ForeColor))
            using (Pen axisPen = new Pen(Color.FromArgb(150, ForeColor), 1f))
            using (SolidBrush accent = new SolidBrush(Color.FromArgb(0xBE, 0x90, 0x00)))
            {
                // The heading band is the wrapped text height plus 8, but never less than 26.
                // Everything below is laid out from this value.
                int titleHeight = Math.Max(26, TextRenderer.MeasureText(Heading, Font, new Size(Math.Max(40, Width - 16), 100), TextFormatFlags.WordBreak).Height + 8);
                TextRenderer.DrawText(g, Heading, Font, new Rectangle(8, 4, Math.Max(1, Width - 16), titleHeight), ForeColor, TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis);
                if (Values.Count == 0)
                {
                    TextRenderer.DrawText(g, BusinessAnalyticsText.T("empty"), Font, new Rectangle(8, titleHeight + 12, Math.Max(1, Width - 16), Math.Max(1, Height - titleHeight - 12)), ForeColor, TextFormatFlags.WordBreak);
                    return;
                }
                // The range is widened to include zero so that bars and the line are measured
                // against a zero baseline. For example, values 5 and 10 give a range of 0 to 10.
                decimal rawMax = Math.Max(0m, System.Linq.Enumerable.Max(Values));
                decimal rawMin = Math.Min(0m, System.Linq.Enumerable.Min(Values));
                // Because max is at least 0 and min at most 0, the two can only be equal when
                // every value is zero. Resetting the range to 0..1 then avoids dividing by zero.
                if (rawMax == rawMin)
                {
                    rawMax = 1m;
                    rawMin = 0m;
                }
                if (Bars)
                {
                    // At most the first eight values are drawn as bars. Row height shares the
                    // space below the heading but is clamped to between 18 and 30 pixels.
                    int visibleRows = Math.Min(8, Values.Count);
                    int rowHeight = Math.Max(18, Math.Min(30, (Height - titleHeight - 12) / Math.Max(1, visibleRows)));
                    int labelWidth = Math.Min(Width / 3, 140);
                    int valueWidth = Math.Min(100, Width / 4);
                    int left = labelWidth + 12;
                    int plotWidth = Math.Max(5, Width - left - valueWidth - 12);
                    // This is the x position of the zero baseline. For example, with min -5, max
                    // 15 and plotWidth 200, zero sits 50 pixels right of left.
                    float zero = left + (float)((0m - rawMin) / (rawMax - rawMin) * plotWidth);
                    g.DrawLine(axisPen, zero, titleHeight, zero, titleHeight + visibleRows * rowHeight);
                    for (int i = 0; i < visibleRows; i++)
                    {
                        int y = titleHeight + i * rowHeight;
                        TextRenderer.DrawText(g, Labels[i], Font, new Rectangle(6, y, labelWidth, rowHeight), ForeColor, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
                        float tip = left + (float)((Values[i] - rawMin) / (rawMax - rawMin) * plotWidth);
                        // Each bar spans from the baseline to its tip, so negative values extend
                        // to the left. Its width is at least 1 pixel, so a zero value still shows.
                        g.FillRectangle(accent, Math.Min(zero, tip), y + 4, Math.Max(1f, Math.Abs(tip - zero)), Math.Max(3, rowHeight - 8));
                        TextRenderer.DrawText(g, Values[i].ToString("N2", System.Globalization.CultureInfo.CurrentCulture), Font, new Rectangle(Width - valueWidth - 6, y, valueWidth, rowHeight), ForeColor, TextFormatFlags.VerticalCenter | TextFormatFlags.Right | TextFormatFlags.EndEllipsis);
                    }
                    return;
                }
                int margin = 80;
                int right2 = Math.Max(margin + 8, Width - 14);
                int top = titleHeight + 12;
                int bottom = Math.Max(top + 8, Height - 42);
                // Screen y grows downward, so values are subtracted from bottom. This places
                // higher values nearer the top.
                float zeroY = bottom - (float)((0m - rawMin) / (rawMax - rawMin) * (bottom - top));
                g.DrawLine(axisPen, margin, zeroY, right2, zeroY);
                // Only the extremes of the range are labelled, with the max at the top and the min
                // at the bottom.
                TextRenderer.DrawText(g, rawMax.ToString("N0"), Font, new Rectangle(2, top - 8, 72, 24), ForeColor, TextFormatFlags.EndEllipsis | TextFormatFlags.Right);
                TextRenderer.DrawText(g, rawMin.ToString("N0"), Font, new Rectangle(2, bottom - 16, 72, 24), ForeColor, TextFormatFlags.EndEllipsis | TextFormatFlags.Right);
                PointF? previous = null;
                using (Pen linePen = new Pen(Color.FromArgb(153, 112, 0), 2.4f))
                    for (int i = 0; i < Values.Count; i++)
                    {
                        // Points are spaced evenly between margin and right2, and a single value
                        // is centred. For example, with margin 80, right2 480 and five values, x
                        // is 80, 180, 280, 380 and 480.
                        float x = Values.Count == 1 ? (margin + right2) / 2f : margin + (float)(right2 - margin) * i / (Values.Count - 1);
                        float y = bottom - (float)((Values[i] - rawMin) / (rawMax - rawMin) * (bottom - top));
                        PointF point = new PointF(x, y);
                        if (previous.HasValue) g.DrawLine(linePen, previous.Value, point);
                        g.FillEllipse(accent, x - 3, y - 3, 6, 6);
                        previous = point;
                    }
                // Only the first and last labels are shown. They sit left- and right-aligned, each
                // in half the plot width.
                if (Labels.Count > 0)
                {
                    TextRenderer.DrawText(g, Labels[0], Font, new Rectangle(margin, bottom + 10, Math.Max(1, (right2 - margin) / 2), 24), ForeColor, TextFormatFlags.EndEllipsis);
                    TextRenderer.DrawText(g, Labels[Labels.Count - 1], Font, new Rectangle((margin + right2) / 2, bottom + 10, Math.Max(1, (right2 - margin) / 2), 24), ForeColor, TextFormatFlags.EndEllipsis | TextFormatFlags.Right);
                }
            }
        }
    }
}
