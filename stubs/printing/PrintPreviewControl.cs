// Stand-in for the print preview control (System.Windows.Forms.PrintPreviewControl) in the Linux (Mono) build only. Mono's
// control renders its preview through the window's own PrintDocument and leaves its preview controller on it, so a later
// Print of that document draws into the preview instead of the printer. This one hands the document its own controller
// back after each render; everything else is Mono's control. In namespace ValroLor, the program's windows get it by name.
using System.Drawing.Printing;
using System.Windows.Forms;

namespace ValroLor
{
    internal class PrintPreviewControl : System.Windows.Forms.PrintPreviewControl
    {
        protected override void OnPaint(PaintEventArgs e)
        {
            System.Drawing.Printing.PrintDocument document = Document;
            PrintController own = document == null ? null : document.PrintController;
            if (document != null) document.PrintController = null;
            try { base.OnPaint(e); }
            finally { if (document != null) document.PrintController = own; }
        }
    }
}
