using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ValroLor
{
    public sealed partial class ImportedPartReviewForm : Form
    {
        // The columns with fixed widths, and those widths at 9pt.
        static readonly string[] Fixed = { "include", "no", "sourceBrand", "brand", "reference", "quantity", "ack" };
        /// <summary>
        /// These widths line up with Fixed by position. Both arrays must keep the same length and
        /// order.
        /// </summary>
        static readonly int[] FixedWidths = { 46, 42, 100, 100, 130, 85, 96 };
        // Set only by tests to stand in for the screen. Empty otherwise.
        internal static Rectangle ScreenOverride = Rectangle.Empty;

        // At least the given width, and wide enough for the longest word of the heading.
        int HeadWidth(string title, int least)
        {
            int w = least;
            foreach (string part in (title ?? "").Split(' '))
                w = Math.Max(w, TextRenderer.MeasureText(part, grid.Font).Width + 14);
            return w;
        }

        void Column(string name, string title, bool readOnly)
        {
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = name, HeaderText = title, ReadOnly = readOnly, SortMode = DataGridViewColumnSortMode.NotSortable });
        }

        // The fixed columns scaled with the font; the description gets a minimum.
        internal void SizeColumns()
        {
            // The scale never drops below 1, so a smaller font keeps the 9pt widths.
            float scale = Math.Max(1F, grid.Font.SizeInPoints / 9F);
            for (int i = 0; i < Fixed.Length; i++)
            {
                DataGridViewColumn column = grid.Columns[Fixed[i]];
                // Width is set only when it changes, because each change lays the grid out again.
                int want = HeadWidth(column.HeaderText, (int)Math.Round(FixedWidths[i] * scale));
                if (column.Width != want) column.Width = want;
            }
            DataGridViewColumn desc = grid.Columns["description"];
            desc.MinimumWidth = HeadWidth(desc.HeaderText, (int)Math.Round(80 * scale));
            FitResult();
        }

        // The result column is at least wide enough for its longest texts, up to a limit.
        void FitResult()
        {
            DataGridViewColumn state = grid.Columns["state"];
            int natural = HeadWidth(state.HeaderText, (int)Math.Round(190 * Math.Max(1F, grid.Font.SizeInPoints / 9F)));
            // The longest results, not the first row's.
            foreach (string result in grid.Rows.Cast<DataGridViewRow>().Select(r => Convert.ToString(r.Cells["state"].Value) ?? "").Distinct().OrderByDescending(t => t.Length).Take(8))
                natural = Math.Max(natural, TextRenderer.MeasureText(result, grid.Font, Size.Empty, TextFormatFlags.NoPrefix).Width + 12); // clear of the cell's border
            // The width is capped at 2000 pixels, so one very long message cannot take over the
            // grid.
            natural = Math.Min(2000, natural);
            if (state.MinimumWidth != natural) { state.MinimumWidth = natural; QueueFit(); }
        }
    }
}
