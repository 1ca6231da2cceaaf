/*
 * A fixed-size modal that shows a question above a single-line text box. It returns the typed text
 * through Reason, and OK and Cancel set the dialog result.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ValroLor
{
	// A small modal asking for a reason.
	internal class ReasonForm : Form
	{
		private readonly TextBox box;
		internal readonly Label Question;
		public string Reason { get { return box.Text; } }
		public ReasonForm(string question, Font font)
		{
			Font = font;
			Text = "Contoso Tools";
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MinimizeBox = false; MaximizeBox = false; ShowInTaskbar = false;
			StartPosition = FormStartPosition.CenterParent;

			// The height is the question measured with word wrap at 442 pixels, plus 4, so a long
			// question wraps in full and pushes the box and buttons down.
			Question = new Label {
				Left = 12, Top = 12, Width = 446,
				Height = TextRenderer.MeasureText(question, font, new Size(442, 0), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix).Height + 4,
				Text = question, UseMnemonic = false, UseCompatibleTextRendering = false };
			box = new TextBox { Left = 12, Top = Question.Bottom + 6, Width = 446 };
			Button ok = new Button { Text = "OK", Top = box.Bottom + 12, Height = 27, Width = 90, DialogResult = DialogResult.OK };
			Button cancel = new Button { Text = L.T("btnCancel"), Top = ok.Top, Height = 27,
				Width = Math.Max(90, System.Windows.Forms.TextRenderer.MeasureText(L.T("btnCancel"), font).Width + 24),
				DialogResult = DialogResult.Cancel };
			// Buttons are right-aligned to 458, leaving a 12-pixel margin in the 470-wide client
			// area, and the client height then follows the button row.
			cancel.Left = 458 - cancel.Width; ok.Left = cancel.Left - 6 - ok.Width;
			Controls.Add(Question); Controls.Add(box); Controls.Add(ok); Controls.Add(cancel);
			AcceptButton = ok; CancelButton = cancel;
			ClientSize = new Size(470, ok.Bottom + 12);
		}
	}
}
