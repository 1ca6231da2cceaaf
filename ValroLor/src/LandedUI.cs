using System.Windows.Forms;

namespace ValroLor
{
    /// <summary>Refreshes every open landed-cost screen that shows a given shipment.</summary>
    public static class LandedUI
    {
        public static void Refresh(Shipment shipment)
        {
            foreach (Form f in Application.OpenForms)
            {
                MainForm m = f as MainForm;
                if (m != null) m.RefreshLanded(shipment);
            }
        }
    }
}
