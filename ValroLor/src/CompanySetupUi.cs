/*
 * Gates and shows the company setup dialog: CanEdit combines store state with employee and plan
 * permissions, and Edit enforces those checks before opening a modal form.
 */
using System;
using System.Windows.Forms;

namespace ValroLor
{
    public static class CompanySetupUi
    {
        public static bool CanEdit(ImsStore ims)
        {
            return ims != null && ims.Loaded && !ims.ReadOnly
                && EmployeeAccess.Has("settings.manage")
                && EmployeeAccess.Has("data.write")
                && PlanAccess.Has("stock");
        }

        public static bool Edit(IWin32Window owner, ImsStore ims)
        {
            EmployeeAccess.Require("settings.manage");
            EmployeeAccess.Require("data.write");
            // Only a read-only store gets its own message key; any other failed check reports
            // imsNotLoaded.
            if (!CanEdit(ims)) throw new InvalidOperationException(
                L.T(ims != null && ims.ReadOnly ? "imsReadOnly" : "imsNotLoaded"));
            ims.EnsureFree("settings.txt");
            using (var f = new CompanySetupForm(ims))
            {
                var op = owner as Control;
                if (op != null) Quiet.Place(f, op);
                // True only when the dialog closes with OK.
                return f.ShowDialog(owner) == DialogResult.OK;
            }
        }
    }
}
