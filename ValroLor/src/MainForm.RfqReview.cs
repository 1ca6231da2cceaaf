using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace ValroLor
{
    // RFQ contact review window: the Keep and Save list buttons and the first display.
    public partial class MainForm : Form
    {
        /// <summary>
        /// The review scope (MainForm.ClosureScopes.cs) does the work: the ticked findings are kept on the
        /// suppliers, or written to a contact list file.
        /// </summary>
        private ContactReviewScope RfqReviewScope(Form form, RfqListView list, List<RfqContactTarget> targets)
        {
            return new ContactReviewScope { form = form, list = list, targets = targets, owner = this };
        }

        private void RfqReviewKeep(Form form, RfqListView list, List<RfqContactTarget> targets)
        {
            RfqReviewScope(form, list, targets).KeepClicked(form, EventArgs.Empty);
        }

        private void RfqReviewSaveList(Form form, RfqListView list, List<RfqContactTarget> targets)
        {
            RfqReviewScope(form, list, targets).SaveListClicked(form, EventArgs.Empty);
        }

        /// <summary>
        /// The list takes the keyboard when the window opens, on its first finding.
        /// </summary>
        private void RfqReviewShown(Form form, RfqListView list)
        {
            if (list.Items.Count == 0) return;
            list.Focus();
            list.Items[0].Focused = true;
            list.Items[0].EnsureVisible();
        }
    }
}
