using System.Windows.Forms;

namespace ValroLor
{
    public partial class MainForm : Form
    {
        // Start-up switch --trade-fairs: opens the first Trade Fairs section (exhibitors, else hotel
        // reservations) that the plan and employee rights allow; nothing opens otherwise.
        private void OpenTradeFairs()
        {
            WorkspaceRoute route = workspaceRoutes.Find(r => ReferenceEquals(r.Main, pgFairs) && CanNavigateWorkspace(r.Leaf));
            if (route != null) OpenWorkspaceRoute(route);
        }
    }
}
