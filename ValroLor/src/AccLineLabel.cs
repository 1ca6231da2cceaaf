using System;
using System.Drawing;
using System.Linq;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace ValroLor
{
	// One posting line. A caption too long for one line shows at a smaller font on up to two
	// lines, and only if even that does not fit does it end with "...".
	// The full caption is the tooltip whenever the shown text differs from it.
	internal class AccLineLabel : Control
	{
		private const TextFormatFlags Wrap = TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix;
		private readonly ToolTip tip = new ToolTip();
		private Font small; public bool Small;
		private string full = "", tag = "";
		private string tipShown = "";
		public string Shown = "";
		public AccLineLabel()
		{
			SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
				| ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
		}
		// One shared definition of the reduced font, so measurement and drawing can never disagree.
		public Font SmallFont
		{
			// For example, a 9pt base font gives 8.25pt. The small font is rebuilt lazily after
			// OnFontChanged clears it.
			get { if (small == null) small = new Font(Font.FontFamily, Font.Size - 0.75f, Font.Style); return small; }
		}
		protected override void OnFontChanged(EventArgs e) { small = null; base.OnFontChanged(e); Fit(); }
		public void SetLine(string text, string dropTag, Color color)
		{
			full = text ?? ""; tag = dropTag ?? ""; ForeColor = color; Fit();
		}
		protected override void OnSizeChanged(EventArgs e) { base.OnSizeChanged(e); Fit(); }
		private bool OneLine(string t)
		{
			var s = TextRenderer.MeasureText(t, Font, Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
			return s.Width <= ClientSize.Width;
		}
		// A caption is kept only when wrapping it leaves it entirely visible: the measured height
		// fits AND there is room for that many lines. Because of Fit's fallback this decides
		// which text is shown, not how a clipped one is cut off later.
		public bool TwoLines(string t)
		{
			var s = TextRenderer.MeasureText(t, SmallFont, new Size(ClientSize.Width, 0), Wrap);
			// The width check catches a single unbreakable word wider than the control.
			if (s.Width > ClientSize.Width || s.Height > ClientSize.Height) return false;
			// Two lines are measured with "Ag" so ascenders and descenders are included.
			return s.Height <= 2 * TextRenderer.MeasureText("Ag", SmallFont).Height;
		}
		private void Fit()
		{
			Small = false; Shown = full;
			// An empty caption or a zero-width control is never shrunk or shortened.
			if (full != "" && ClientSize.Width > 0 && !OneLine(full))
			{
				Small = true;
				// The trailing tag is dropped before falling back to an ellipsis.
				string trunk = tag != "" && full.EndsWith(" " + tag) ? full.Substring(0, full.Length - tag.Length - 1) : full;
				if (!TwoLines(full))
				{
					Shown = trunk;
					if (!TwoLines(trunk))
					{
						var words = trunk.Split(' ').ToList(); Shown = "";
						// At least one word is always kept; if no prefix fits, Shown stays empty
						// and the tooltip carries the full caption.
						while (words.Count > 1)
						{
							words.RemoveAt(words.Count - 1);
							// Trailing separators are removed so the result does not end in
							// ",...".
							string cand = string.Join(" ", words.ToArray()).TrimEnd(',', ';', ':') + "...";
							if (TwoLines(cand)) { Shown = cand; break; }
						}
					}
				}
			}
			string tipText = Shown != full ? full : "";
			// SetToolTip is called only when the text changes, because Fit runs on every resize.
			if (tipText != tipShown) { tipShown = tipText; tip.SetToolTip(this, tipText); }
			Invalidate();
		}
		protected override void OnPaint(PaintEventArgs e)
		{
			// When it fits, the label looks exactly as a Label would. Only a long caption becomes
			// a one-or-two-line block, vertically centred.
			Font f = Small ? SmallFont : Font;
			// For a text taller than the control, y clamps to 0 and the text is drawn from the
			// top.
			int h = TextRenderer.MeasureText(Shown, f, new Size(ClientSize.Width, 0), Wrap).Height, y = Math.Max(0, (ClientSize.Height - h) / 2);
			TextRenderer.DrawText(e.Graphics, Shown, f, new Rectangle(0, y, ClientSize.Width, ClientSize.Height - y), ForeColor, TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
		}
		protected override void Dispose(bool disposing)
		{
			if (disposing) { tip.Dispose(); if (small != null) small.Dispose(); }
			base.Dispose(disposing);
		}
	}

}
