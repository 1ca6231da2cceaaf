/*
 * Replaces the system selection highlight in text boxes, combo box edit parts and grids with one
 * fixed amber colour. Attach keeps one EditBinding per control in a weak table. The binding
 * follows handle creation, destruction and combo style changes, and subclasses the actual edit
 * window with an EditWindow. After the default procedure has painted, EditWindow prints the client
 * area into a bitmap and finds pixels of the system highlight colour inside each line band. It
 * maps them to the brand colour and copies only the changed rectangle back. AttachGrid instead
 * sets grid cell-style selection colours and hooks each in-place editor through Attach.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace ValroLor
{
	// Brand-coloured selection highlight for text fields, comboboxes and grids.
	internal static class BrandSelection
	{
		/// <summary>
		/// Also the blend target in RecolorNativeSelection, and grid selections pair it with black
		/// text.
		/// </summary>
		internal static readonly Color SelectionColor = Color.FromArgb(229, 164, 4);
		/// <summary>
		/// Incremented once for every snapshot bitmap PaintSelection creates.
		/// </summary>
		internal static int Snapshots;
		/// <summary>
		/// GetValue creates a binding only on the first request for a control, so repeated Attach
		/// calls never subscribe the same handlers twice.
		/// </summary>
		private static readonly ConditionalWeakTable<Control, EditBinding> edits = new ConditionalWeakTable<Control, EditBinding>();
		private static readonly ConditionalWeakTable<DataGridView, GridBinding> grids = new ConditionalWeakTable<DataGridView, GridBinding>();

		[StructLayout(LayoutKind.Sequential)]
		private struct Rect
		{
			internal int Left;
			internal int Top;
			internal int Right;
			internal int Bottom;
		}

		[StructLayout(LayoutKind.Sequential)]
		private struct ComboBoxInfo
		{
			internal int cbSize;
			internal Rect rcItem;
			internal Rect rcButton;
			internal int stateButton;
			internal IntPtr hwndCombo;
			internal IntPtr hwndItem;
			internal IntPtr hwndList;
		}

		[DllImport("user32.dll")]
		private static extern bool GetComboBoxInfo(IntPtr combo, ref ComboBoxInfo info);
		[DllImport("user32.dll")]
		private static extern bool GetClientRect(IntPtr window, out Rect rect);
		[DllImport("user32.dll")]
		private static extern IntPtr GetDC(IntPtr window);
		[DllImport("user32.dll")]
		private static extern int ReleaseDC(IntPtr window, IntPtr dc);
		[DllImport("user32.dll")]
		private static extern IntPtr GetFocus();
		[DllImport("user32.dll")]
		private static extern int GetWindowLong(IntPtr window, int index);
		[DllImport("user32.dll")]
		private static extern IntPtr SendMessage(IntPtr window, int message, IntPtr wp, IntPtr lp);
		[DllImport("user32.dll")]
		private static extern IntPtr SendMessage(IntPtr window, int message, ref int start, ref int end);

		/// <summary>
		/// Does nothing in high contrast mode, for rich text boxes, or for anything that is neither
		/// a TextBoxBase nor a ComboBox. For an existing binding, RefreshHandle only re-syncs the
		/// hook to the current handle.
		/// </summary>
		internal static void Attach(Control control)
		{
			if (control == null || control.IsDisposed || SystemInformation.HighContrast) return;
			if (control is RichTextBox) return;
			if (!(control is TextBoxBase) && !(control is ComboBox)) return;
			edits.GetValue(control, value => new EditBinding(value)).RefreshHandle();
		}

		/// <summary>
		/// The binding does all its work in its constructor, so a second call for the same grid
		/// changes nothing.
		/// </summary>
		internal static void AttachGrid(DataGridView grid)
		{
			if (grid == null || grid.IsDisposed || SystemInformation.HighContrast) return;
			grids.GetValue(grid, value => new GridBinding(value));
		}

		// Set every cell-style layer, then attach to the in-place editing
		// control so its native selection is covered as well.
		private sealed class GridBinding
		{
			private readonly DataGridView grid;
			internal GridBinding(DataGridView value)
			{
				grid = value;
				// All five layers are set because rows, alternating rows and headers each have a
				// style that can carry its own selection colours.
				Colorize(grid.DefaultCellStyle);
				Colorize(grid.RowsDefaultCellStyle);
				Colorize(grid.AlternatingRowsDefaultCellStyle);
				Colorize(grid.RowHeadersDefaultCellStyle);
				Colorize(grid.ColumnHeadersDefaultCellStyle);
				grid.EditingControlShowing += EditingControlShowing;
				grid.Disposed += Disposed;
				// An editor that is already showing raises no new EditingControlShowing event, so
				// it is hooked straight away.
				if (grid.EditingControl != null) Attach(grid.EditingControl);
			}

			private static void Colorize(DataGridViewCellStyle style)
			{
				style.SelectionBackColor = SelectionColor;
				style.SelectionForeColor = Color.Black;
			}

			private void EditingControlShowing(object sender, DataGridViewEditingControlShowingEventArgs e)
			{
				Attach(e.Control);
			}

			private void Disposed(object sender, EventArgs e)
			{
				grid.EditingControlShowing -= EditingControlShowing;
				grid.Disposed -= Disposed;
			}
		}

		// One binding owns one HWND. ConditionalWeakTable keeps it alive while
		// Control.Tag remains available to the application for other metadata.
		private sealed class EditBinding
		{
			private readonly Control owner;
			private EditWindow window;
			internal EditBinding(Control value)
			{
				owner = value;
				owner.HandleCreated += HandleCreated;
				owner.HandleDestroyed += HandleDestroyed;
				owner.Disposed += Disposed;
				ComboBox combo = owner as ComboBox;
				// A style change can add or remove the edit child, so it triggers the same refresh
				// as handle creation.
				if (combo != null) combo.DropDownStyleChanged += HandleCreated;
			}

			/// <summary>
			/// Returns early before a handle exists, and HandleCreated calls back later. For combo
			/// boxes the hook target is the edit child found by GetComboBoxInfo, not the combo
			/// window itself.
			/// </summary>
			internal void RefreshHandle()
			{
				if (owner.IsDisposed || !owner.IsHandleCreated) return;
				IntPtr handle = owner.Handle;
				ComboBox combo = owner as ComboBox;
				if (combo != null)
				{
					// A DropDownList has no edit child to hook.
					if (combo.DropDownStyle == ComboBoxStyle.DropDownList)
					{
						Detach();
						return;
					}
					ComboBoxInfo info = new ComboBoxInfo();
					// cbSize must hold the struct size before the call, or the native function
					// fails and the binding detaches.
					info.cbSize = Marshal.SizeOf(typeof(ComboBoxInfo));
					if (!GetComboBoxInfo(combo.Handle, ref info) || info.hwndItem == IntPtr.Zero)
					{
						Detach();
						return;
					}
					handle = info.hwndItem;
				}
				// Keeps at most one subclass per binding: the same handle is left alone, and a
				// different one first releases the old window.
				if (window != null && window.Handle == handle) return;
				Detach();
				window = new EditWindow(owner, handle);
			}

			private void HandleCreated(object sender, EventArgs e) { RefreshHandle(); }
			private void HandleDestroyed(object sender, EventArgs e) { Detach(); }

			private void Detach()
			{
				if (window != null) { window.Detach(); window = null; }
			}

			private void Disposed(object sender, EventArgs e)
			{
				Detach();
				owner.HandleCreated -= HandleCreated;
				owner.HandleDestroyed -= HandleDestroyed;
				owner.Disposed -= Disposed;
				ComboBox combo = owner as ComboBox;
				if (combo != null) combo.DropDownStyleChanged -= HandleCreated;
			}
		}

		// Subclasses an edit window and repaints its selection after the
		// default procedure has painted.
		private sealed class EditWindow : NativeWindow
		{
			private readonly Control owner;
			private bool rendering;
			private bool composing;
			// Native paint may not tell the child to repaint when the selection
			// merely changes, especially from a keyboard select-all.
			private int paintedStart = -1;
			private int paintedEnd = -1;

			internal EditWindow(Control value, IntPtr handle)
			{
				owner = value;
				AssignHandle(handle);
			}

			/// <summary>
			/// Releases only while a handle is still assigned, so calling it twice is a no-op.
			/// </summary>
			internal void Detach() { if (Handle != IntPtr.Zero) ReleaseHandle(); }

			protected override void WndProc(ref Message m)
			{
				int message = m.Msg;
				// The flag is set before and cleared after default handling for this pair of
				// messages, so no painting happens while composing.
				if (message == 0x010D) composing = true;
				base.WndProc(ref m);
				if (message == 0x010E) composing = false;
				// The rendering flag blocks nested handling while PaintSelection is driving the
				// default procedure itself.
				if (rendering || composing || Handle == IntPtr.Zero || owner.IsDisposed || !owner.Visible ||
					!owner.Enabled || SystemInformation.HighContrast) return;
				if (message == 0x0200)
				{
					// Mouse moves count only when the low wParam bit is set, and only when the
					// selection differs from the last painted range. This stops a re-render on
					// every move.
					if ((m.WParam.ToInt64() & 1) == 0) return;
					int start = 0, end = 0;
					SendMessage(Handle, 0x00B0, ref start, ref end);
					if (start == paintedStart && end == paintedEnd) return;
				}

				// Re-apply after Windows has painted or after an input that can
				// move/change the selection.
				if (message == 0x0318) PaintSelection(m.WParam);
				else if (NeedsPaint(message)) PaintSelection(IntPtr.Zero);
			}

			/// <summary>
			/// Messages after which the selection may have moved or been painted over; any message
			/// not listed triggers no repaint.
			/// </summary>
			private static bool NeedsPaint(int message)
			{
				switch (message)
				{
					case 0x0005: case 0x0007: case 0x0008: case 0x000C: case 0x000F:
					case 0x0030: case 0x007D: case 0x00B1: case 0x00B5: case 0x00B6:
					case 0x00C2:
					case 0x0100: case 0x0101: case 0x0102:
					case 0x010E: case 0x0113: case 0x0114: case 0x0115:
					case 0x0200: case 0x0201: case 0x0202: case 0x0203: case 0x020A:
					case 0x020E: case 0x0300: case 0x0301: case 0x0302: case 0x0303: case 0x0304:
						return true;
					default:
						return false;
				}
			}

			private void PaintSelection(IntPtr target)
			{
				// Do not disturb password fields.
				if (SendMessage(Handle, 0x00D2, IntPtr.Zero, IntPtr.Zero) != IntPtr.Zero) return;
				TextBox textBox = owner as TextBox;
				if (textBox != null && (textBox.UseSystemPasswordChar || textBox.PasswordChar != '\0')) return;
				MaskedTextBox maskedTextBox = owner as MaskedTextBox;
				if (maskedTextBox != null && (maskedTextBox.UseSystemPasswordChar || maskedTextBox.PasswordChar != '\0')) return;
				Color foreground = owner.ForeColor;
				// A foreground equal to the highlight colour would make text pixels look like
				// selection pixels.
				if (foreground.ToArgb() == SystemColors.Highlight.ToArgb()) return;
				int selectionStart = 0, selectionEnd = 0;
				SendMessage(Handle, 0x00B0, ref selectionStart, ref selectionEnd);
				if (selectionEnd <= selectionStart) return;
				// Only for window-DC painting: an unfocused edit is skipped unless its window
				// style has bit 0x100 set.
				if (target == IntPtr.Zero && GetFocus() != Handle && (GetWindowLong(Handle, -16) & 0x100) == 0) return;
				Rect bounds;
				if (!GetClientRect(Handle, out bounds)) return;
				int width = bounds.Right - bounds.Left, height = bounds.Bottom - bounds.Top;
				// This intentionally avoids unbounded bitmap allocation for an
				// invalid native rectangle or a multi-megapixel edit text box.
				if (width <= 0 || height <= 0 || (long)width * (long)height > 4000000L) return;

				rendering = true;
				try
				{
					// Let the real child paint its text and caret first, then
					// recolour its native selection within each line band.
					using (Bitmap image = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppRgb))
					{
						Snapshots++;
						using (Graphics graphics = Graphics.FromImage(image))
						{
							IntPtr dc = graphics.GetHdc();
							try
							{
								// Calls base.WndProc so this class's own override is not
								// re-entered while the client area prints into the bitmap DC.
								Message print = Message.Create(Handle, 0x0318, dc, (IntPtr)4);
								base.WndProc(ref print);
							}
							finally { graphics.ReleaseHdc(dc); }
						}
						Rectangle changed = RecolorNativeSelection(image, NativeLineBands(height));
						// Nothing drawn leaves paintedStart and paintedEnd unchanged, so a later
						// mouse move with the same range tries again.
						if (changed.IsEmpty) return;

						if (target == IntPtr.Zero)
						{
							IntPtr window = GetDC(Handle);
							if (window == IntPtr.Zero) return;
							try { using (Graphics graphics = Graphics.FromHdc(window)) graphics.DrawImage(image, changed, changed, GraphicsUnit.Pixel); }
							finally { ReleaseDC(Handle, window); }
						}
						else
						{
							using (Graphics graphics = Graphics.FromHdc(target))
								graphics.DrawImage(image, changed, changed, GraphicsUnit.Pixel);
						}
						// Recorded only after a successful copy, because the mouse-move check
						// compares against these values.
						paintedStart = selectionStart;
						paintedEnd = selectionEnd;
					}
				}
				catch (ExternalException) { }
				catch (ArgumentException) { }
				catch (OutOfMemoryException) { }
				finally { rendering = false; }
			}

			/// <summary>
			/// Bands only give vertical extents: x and width are ignored by RecolorNativeSelection,
			/// which scans the full width. Single-line edits get one band of full height.
			/// </summary>
			private List<Rectangle> NativeLineBands(int height)
			{
				List<Rectangle> bands = new List<Rectangle>();
				TextBoxBase textBase = owner as TextBoxBase;
				bool multiline = textBase != null && textBase.Multiline;
				if (!multiline)
				{
					bands.Add(new Rectangle(0, 0, 1, height));
					return bands;
				}

				// Use native metrics so wrapped visual lines get the same
				// treatment as hard lines.
				int first = multiline ? (int)SendMessage(Handle, 0x00CE, IntPtr.Zero, IntPtr.Zero) : 0;
				int lineCount = multiline ? (int)SendMessage(Handle, 0x00BA, IntPtr.Zero, IntPtr.Zero) : 1;
				int fontHeight = Math.Max(1, owner.Font.Height);
				// Visits at most height / font height + 3 lines after the first visible one,
				// capped by lineCount; e.g. height 100 and font 13 give 7 + 3 = 10.
				for (int line = first, end = Math.Min(lineCount, first + height / fontHeight + 3); line < end; line++)
				{
					int index = multiline ? (int)SendMessage(Handle, 0x00BB, (IntPtr)line, IntPtr.Zero) : 0;
					if (index < 0) break;
					IntPtr coordinate = SendMessage(Handle, 0x00D6, (IntPtr)index, IntPtr.Zero);
					int raw = coordinate.ToInt32(); if (raw == -1) continue;
					// The top is the high 16 bits of the position, cast to short so negative
					// coordinates survive.
					int top = (short)(raw >> 16), bottom = height;
					if (multiline && line + 1 < lineCount)
					{
						IntPtr next = SendMessage(Handle, 0x00BB, (IntPtr)(line + 1), IntPtr.Zero);
						int nextIndex = next.ToInt32();
						int nextRaw = nextIndex < 0 ? -1 : SendMessage(Handle, 0x00D6, (IntPtr)nextIndex, IntPtr.Zero).ToInt32();
						// The next line's top is used only when it lies below this one; otherwise
						// the band runs to the bitmap bottom.
						if (nextRaw != -1 && (short)(nextRaw >> 16) > top) bottom = (short)(nextRaw >> 16);
					}
					top = Math.Max(0, top); bottom = Math.Min(height, bottom);
					if (bottom > top) bands.Add(Rectangle.FromLTRB(0, top, 1, bottom));
				}
				return bands;
			}

			/// <summary>
			/// For each band, finds the first and last rows that hold a highlight pixel. Every
			/// column with a highlight pixel in that span is then remapped across the whole span.
			/// Per channel, t = (pixel − highlight) / (highlight text − highlight), clamped to
			/// 0..1, and the new value = brand × (1 − t). For example, with highlight red 0, text
			/// red 255 and pixel red 128, t ≈ 0.502 and red becomes round(229 × 0.498) = 114.
			/// </summary>
			private static Rectangle RecolorNativeSelection(Bitmap image, List<Rectangle> bands)
			{
				Color sourceColor = SystemColors.Highlight;
				Color targetColor = SystemColors.HighlightText;
				int source = sourceColor.ToArgb() & 0x00FFFFFF;
				int redDenominator = targetColor.R - sourceColor.R;
				int greenDenominator = targetColor.G - sourceColor.G;
				int blueDenominator = targetColor.B - sourceColor.B;
				// A zero channel difference cannot be divided by, so nothing is recoloured.
				if (redDenominator == 0 || greenDenominator == 0 || blueDenominator == 0) return Rectangle.Empty;
				int width = image.Width, height = image.Height;
				Rectangle full = new Rectangle(0, 0, width, height);
				var data = image.LockBits(full, System.Drawing.Imaging.ImageLockMode.ReadWrite, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
				int left = width, top = height, right = -1, bottom = -1;
				try
				{
					// Stride is in bytes; dividing by 4 gives 32-bit pixels per row, which may
					// exceed the width.
					int stride = data.Stride / 4;
					int[] pixels = new int[stride * height];
					Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);
					foreach (Rectangle band in bands)
					{
						int firstY = -1, lastY = -1;
						for (int y = band.Top; y < band.Bottom; y++)
							for (int x = 0; x < width; x++)
								if ((pixels[y * stride + x] & 0x00FFFFFF) == source)
								{
									if (firstY < 0) firstY = y;
									lastY = y;
									break;
								}
						if (firstY < 0) continue;
						// Convert every column of the selected run, blending each
						// channel between the highlight and the highlight text.
						for (int x = 0; x < width; x++)
						{
							bool selected = false;
							for (int y = firstY; y <= lastY; y++)
								if ((pixels[y * stride + x] & 0x00FFFFFF) == source) { selected = true; break; }
							if (!selected) continue;
							for (int y = firstY; y <= lastY; y++)
							{
								int index = y * stride + x;
								int actual = pixels[index];
								double red = Math.Max(0.0, Math.Min(1.0, (((actual >> 16) & 255) - sourceColor.R) / (double)redDenominator));
								double green = Math.Max(0.0, Math.Min(1.0, (((actual >> 8) & 255) - sourceColor.G) / (double)greenDenominator));
								double blue = Math.Max(0.0, Math.Min(1.0, ((actual & 255) - sourceColor.B) / (double)blueDenominator));
								int r = (int)Math.Round(BrandSelection.SelectionColor.R * (1 - red));
								int g = (int)Math.Round(BrandSelection.SelectionColor.G * (1 - green));
								int b = (int)Math.Round(BrandSelection.SelectionColor.B * (1 - blue));
								pixels[index] = (r << 16) | (g << 8) | b;
								left = Math.Min(left, x); top = Math.Min(top, y);
								right = Math.Max(right, x); bottom = Math.Max(bottom, y);
							}
						}
					}
					// Writes back only if some pixel changed.
					if (right >= left) Marshal.Copy(pixels, 0, data.Scan0, pixels.Length);
				}
				finally { image.UnlockBits(data); }
				// Plus one because FromLTRB takes exclusive right and bottom edges.
				return right >= left ? Rectangle.FromLTRB(left, top, right + 1, bottom + 1) : Rectangle.Empty;
			}
		}
	}

	// Shows the DEUTZ brand in mixed case in selectors; stored values stay untouched.
	internal static class BrandSelectorText
	{
		internal static void Apply(ListControl selector)
		{
			selector.FormattingEnabled = true;
			selector.Format += (sender, args) =>
			{
				// Only string items equal to DEUTZ in any case change, and only the displayed
				// text; non-string items give null here and stay as they are.
				if (string.Equals(args.ListItem as string, "DEUTZ", StringComparison.OrdinalIgnoreCase))
				{
					args.Value = "Deutz";
				}
			};
		}
	}
}
