/*
 * Adds the publish and open entries for shared records to the backup menu, and builds the
 * shipping-label data that the sales screen passes to the label form. Menu entries are enabled
 * when the menu opens, and the publish click checks the store state again. ShippingModels makes
 * one label model per item id, taking the sender from company settings and the recipient and
 * summed quantity from an optional sales document. OpenShippingLabelsFromSales collects the sale's
 * distinct item ids, builds the models and shows the label form with the saved-customer
 * suggestions.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
namespace ValroLor {
    public partial class MainForm {
        void BuildSharedRecordActions() {
            sharedRecordPublish = new ToolStripMenuItem { Name = "businessPublishSharedRecords" };
            sharedRecordOpen = new ToolStripMenuItem { Name = "businessOpenSharedRecords" };
            businessBackupMenu.DropDownItems.AddRange(new ToolStripItem[] { new ToolStripSeparator(), sharedRecordPublish, sharedRecordOpen });
            businessBackupMenu.DropDownOpening += (___, __) => {
                // Publishing needs the lock, a loaded and writable store, and at least one scope
                // that Allowed permits with true. Opening needs only a scope permitted with false.
                sharedRecordPublish.Enabled = imsLock != null && ims != null && ims.Loaded
                    && !ims.ReadOnly && Enum.GetValues(typeof(SharedRecordScope)).Cast<SharedRecordScope>()
                        .Any(s => SharedRecordSnapshot.Allowed(s, true));
                sharedRecordOpen.Enabled = Enum.GetValues(typeof(SharedRecordScope)).Cast<SharedRecordScope>()
                    .Any(s => SharedRecordSnapshot.Allowed(s, false));
            };
            sharedRecordPublish.Click += (_, __) => {
                if (imsLock == null || ims == null || !ims.Loaded || ims.ReadOnly) return;
                // The store state is checked again at click time because it can change after the
                // menu was opened.
                using (var dialog = new SharedRecordForm(ims)) dialog.ShowDialog(this);
            };
            sharedRecordOpen.Click += (_, __) => {
                // The form is opened with no store.
                using (var dialog = new SharedRecordForm(null)) dialog.ShowDialog(this);
            };
        }
        /// <summary>The draft/opened sale supplies recipient and quantities;
        /// barcode values use the item's inventory identity.</summary>
        List<ShippingLabelModel> ShippingModels(int[] ids, ImsDoc source) {
            InventoryScanBatch.RequireRead(ims);
            var models = new List<ShippingLabelModel>();
            string company, address, phone;
            ims.Settings.TryGetValue("company", out company);
            ims.Settings.TryGetValue("address", out address);
            ims.Settings.TryGetValue("phone", out phone);
            // Extended UI languages use the first label language, index 0. Other languages use
            // their own index.
            var language = ShippingLabelModel.Languages[AdditionalUiLanguages.Extended(L.Cur) ? 0 : L.Cur];
            foreach (var id in ids) {
                ImsItem item;
                // A missing item throws, so no labels are produced for a partly invalid id list.
                if (!ims.Items.TryGetValue(id, out item))
                    throw new InvalidOperationException(ShippingLabelText.T("itemGone"));
                ims.RequireItemForNewTransaction(id);
                var model = new ShippingLabelModel {
                    Language = language, Code = InventoryBarcode.Value(ims, id), ItemName = item.Name,
                    Reference = item.Number, Brand = item.Brand,
                    SenderCompany = ShippingLabelModel.OneLine(company),
                    SenderAddress = ShippingLabelModel.AtMostLines(address, 3),
                    SenderPhone = ShippingLabelModel.OneLine(phone)
                };
                if (source != null) {
                    model.RecipientCompany = ShippingLabelModel.OneLine(source.CustName);
                    model.RecipientAddress = ShippingLabelModel.AtMostLines(source.CustAddress, 5);
                    model.RecipientPhone = ShippingLabelModel.OneLine(source.CustPhone);
                    model.Document = source.No ?? "";
                    // Sums every line for this item, so lines of 2 and 3 give a quantity of 5. A
                    // total of zero or less leaves Quantity unset.
                    decimal quantity = source.Lines.Where(l => l.ItemId == id).Sum(l => l.Qty);
                    if (quantity > 0) model.Quantity = quantity;
                }
                models.Add(model);
            }
            return models;
        }
        /// <summary>Saved, non-archived customers for the optional recipient
        /// suggestion.</summary>
        List<ImsCustomer> ShippingSavedCustomers() {
            // Returns null rather than an empty list when customer rights are missing.
            if (!PlanAccess.Has("customers")
                || !EmployeeAccess.Has("customers.read")) return null;
            // Archived customers are left out, and the rest are sorted by name, ignoring case,
            // under the current culture.
            return ims.Customers.Values.Where(c =>
                !ims.IsCustomerArchived(c.Id))
                .OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        }
        void PrepareShippingLabelWindow(ShippingLabelForm dialog) {
            if (Icon != null) dialog.Icon = Icon;
            if (readability != null) {
                readability.AddSurface(dialog);
                dialog.ExcludeFromTextSize = readability.ExcludeDialog;
            }
            Quiet.Place(dialog, this);
        }
        void OpenShippingLabelsFromSales() {
            try {
                RequireSalesShippingSourceRead();
                // Falls back to the current sale when none is picked. Only a sale with lines is
                // accepted, and its item ids are de-duplicated so each item gets one model.
                var sale = PickedDoc() ?? sCur;
                if (sale == null || sale.Lines.Count == 0) throw new InvalidOperationException(ShippingLabelText.T("salesFirst"));
                // The read check is passed in as a callback so the label form can repeat it. Any
                // failure, including the sale check above, becomes a warning.
                using (var form = new ShippingLabelForm(ims, ShippingModels(sale.Lines.Select(l => l.ItemId).Distinct().ToArray(), sale),
                    RequireSalesShippingSourceRead, ShippingSavedCustomers())) {
                    PrepareShippingLabelWindow(form); form.ShowDialog(this); }
            } catch (Exception error) { Warn(error.Message); }
        }
    }
}
