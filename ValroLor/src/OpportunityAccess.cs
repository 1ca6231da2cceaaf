/*
 * Checks plan and employee permissions before opportunity data is read or written.
 */
using System.Windows.Forms;

namespace ValroLor {
    public static class OpportunityAccess {
        public static void RequireRead() { PlanAccess.Require("opportunities"); EmployeeAccess.Require("data.read"); }
        /// <summary>
        /// Write access runs every read check first.
        /// </summary>
        public static void RequireWrite() { RequireRead(); EmployeeAccess.Require("data.write"); }
    }
}
