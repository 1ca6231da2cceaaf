// Stand-in for the print document (System.Drawing.Printing.PrintDocument) in the Linux (Mono) build only. Mono never fills
// PageSettings.PrintableArea (it stays empty), so a window that checks the printer's printable area refuses every printer.
// This one gives the page settings it hands out the area of their paper, as the CUPS PDF printer has no hard margins
// (HWMargins 0 0 0 0); everything else is Mono's document. In namespace ValroLor, the program's windows get it by name.
using System.Drawing;
using System.Drawing.Printing;
using System.Reflection;

namespace ValroLor
{
    internal class PrintDocument : System.Drawing.Printing.PrintDocument
    {
        static readonly FieldInfo area = typeof(PageSettings).GetField("printableArea", BindingFlags.Instance | BindingFlags.NonPublic);

        public new PageSettings DefaultPageSettings
        {
            get { return Paper(base.DefaultPageSettings); }
            set { base.DefaultPageSettings = value; }
        }

        protected override void OnQueryPageSettings(QueryPageSettingsEventArgs e)
        {
            Paper(e.PageSettings);
            base.OnQueryPageSettings(e);
        }

        static PageSettings Paper(PageSettings settings)
        {
            if (area == null || !settings.PrinterSettings.IsValid) return settings;
            PaperSize paper = settings.PaperSize;
            // The printable area is the whole paper, turned with the page.
            area.SetValue(settings, settings.Landscape ? new RectangleF(0, 0, paper.Height, paper.Width) : new RectangleF(0, 0, paper.Width, paper.Height));
            return settings;
        }
    }
}
