/*
 * Edits one supplier's details and contact list in a modal dialog. `RfqEditSupplier` checks write
 * access, shows the dialog through `RfqWindowOnce`, and reports whether it closed with OK. The
 * builder works on a field-by-field copy of the contacts (`working`). Adding, removing, ticking
 * and finding contacts all change that copy, and `fill` redraws the list from it, so Cancel leaves
 * the supplier's contacts as they were. Save either merges into an existing supplier with the same
 * website (new suppliers only) or writes the fields into a new or the given supplier. In both
 * cases it copies the key, name, contacts and do-not-contact flag back into the `supplier`
 * argument and persists the store.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ValroLor {
    partial class MainForm {
        /// <summary>One supplier's contact list. Nothing is sent from here.</summary>
        private bool RfqEditSupplier(IWin32Window owner, RfqSupplier supplier, bool isNew) {
            // Write access is checked before the dialog opens and again in Save.
            RfqRequireWrite();
            bool saved = false;
            // `saved` stays false unless the callback runs and the dialog ends with OK. The using
            // block disposes the form after it closes.
            RfqWindowOnce("supplier", () => {
                using (Form form = RfqBuildSupplierForm(supplier, isNew)) {
                    saved = form.ShowDialog(owner) == DialogResult.OK;
                }
            });
            return saved;
        }

        private Form RfqBuildSupplierForm(RfqSupplier supplier, bool isNew) {
            RfqStore store = Rfq();
            // Each contact is rebuilt as a new object, so ticking Use in the list changes only
            // these copies until Save assigns `working`.
            List<RfqContact> working = supplier.Contacts
                .Select(c => new RfqContact {
                    Kind = c.Kind, Value = c.Value, SourceUrl = c.SourceUrl,
                    FoundUtc = c.FoundUtc, Evidence = c.Evidence, Use = c.Use,
                }).ToList();
            Form form = new Form {
                Name = "rfqSupplier",
                Text = isNew ? RfqText.T("newSupplier") : RfqText.F("contactsTitle", supplier.Name),
                StartPosition = FormStartPosition.CenterParent,
                Size = new Size(820, 560), MinimumSize = new Size(InvSaveLeft, 480),
                ShowInTaskbar = false, MinimizeBox = false, Font = Font,
            };
            // There are four columns: auto-sized labels, fields sharing the remaining width 60/40.
            TableLayoutPanel top = new TableLayoutPanel {
                Dock = DockStyle.Top, AutoSize = true, ColumnCount = 4, Padding = new Padding(8),
            };
            top.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 60f));
            top.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40f));
            TextBox name = new TextBox {
                Name = "rfqSupplierName", Dock = DockStyle.Fill, Text = supplier.Name, MaxLength = 200,
            };
            TextBox country = new TextBox {
                Name = "rfqSupplierCountry", Dock = DockStyle.Fill, Text = supplier.Country, MaxLength = 80,
            };
            TextBox website = new TextBox {
                Name = "rfqSupplierWebsite", Dock = DockStyle.Fill, Text = supplier.Website, MaxLength = 300,
            };
            TextBox brands = new TextBox {
                Name = "rfqSupplierBrands", Dock = DockStyle.Fill, Text = supplier.Brands, MaxLength = 400,
            };
            CheckBox dnc = new CheckBox {
                Name = "rfqSupplierDnc", AutoSize = true, Text = RfqText.T("doNotContact"),
                Checked = supplier.DoNotContact,
            };
            top.Controls.Add(RfqLabel("name"), 0, 0);
            top.Controls.Add(name, 1, 0);
            top.Controls.Add(RfqLabel("country"), 2, 0);
            top.Controls.Add(country, 3, 0);
            top.Controls.Add(RfqLabel("website"), 0, 1);
            top.Controls.Add(website, 1, 1);
            top.Controls.Add(RfqLabel("brands"), 2, 1);
            top.Controls.Add(brands, 3, 1);
            top.Controls.Add(dnc, 0, 2);
            top.SetColumnSpan(dnc, 4);

            RfqListView list = new RfqListView {
                Name = "rfqContactList", Dock = DockStyle.Fill, View = View.Details,
                CheckBoxes = true, FullRowSelect = true, GridLines = true, HideSelection = false,
            };
            list.Columns.Add(RfqText.T("kind"), 100);
            list.Columns.Add(RfqText.T("value"), 240);
            list.Columns.Add(RfqText.T("foundOn"), 420);
            // `fill` clears and rebuilds every row from `working`. The source column falls back to
            // the "typed by user" text when SourceUrl is empty, Tag holds the contact, and the
            // tooltip shows its evidence.
            System.Action fill = () => {
                list.Items.Clear();
                foreach (RfqContact c in working) {
                    ListViewItem item = new ListViewItem(new[] {
                        RfqText.T(c.Kind), c.Value,
                        c.SourceUrl.Length > 0 ? c.SourceUrl : RfqText.T("typedByUser"),
                    });
                    item.Checked = c.Use;
                    item.Tag = c;
                    item.ToolTipText = c.Evidence;
                    list.Items.Add(item);
                }
            };
            list.ShowItemToolTips = true;
            // Ticking a row writes straight back into the tagged contact's Use flag.
            list.ItemChecked += (s, e) => ((RfqContact)e.Item.Tag).Use = e.Item.Checked;
            FlowLayoutPanel contactButtons = new FlowLayoutPanel {
                Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(6, 2, 6, 2),
                WrapContents = true,
            };
            ComboBox kind = new ComboBox {
                Name = "rfqContactKind", DropDownStyle = ComboBoxStyle.DropDownList, Width = 110,
            };
            // The combo shows translated names, but the stored kind is the untranslated key at the
            // same index, so this array and the combo items must stay in the same order.
            string[] kinds = { "email", "whatsapp", "wechat", "phone" };
            foreach (string k in kinds) kind.Items.Add(RfqText.T(k));
            kind.SelectedIndex = 0;
            TextBox value = new TextBox { Name = "rfqContactValue", Width = 260, MaxLength = 254 };
            contactButtons.Controls.Add(kind);
            contactButtons.Controls.Add(value);
            Button addContact = RfqButton(contactButtons, "addContact");
            Button removeContact = RfqButton(contactButtons, "removeContact");
            Button find = RfqButton(contactButtons, "findContacts");
            addContact.Click += (s, e) => RfqGuarded(() => {
                // `AddContact` works on a supplier, so `working` is wrapped in a throwaway
                // supplier and the new contact lands in `working`, marked for use with no source
                // or evidence.
                RfqSupplier s2 = new RfqSupplier { Contacts = working };
                RfqStore.AddContact(s2, kinds[kind.SelectedIndex], value.Text, "", "", true,
                    DateTime.UtcNow);
                value.Clear();
                fill();
            });
            removeContact.Click += (s, e) => {
                // Every selected row's contact is removed from `working`, then the list is
                // redrawn.
                foreach (ListViewItem item in list.SelectedItems) working.Remove((RfqContact)item.Tag);
                fill();
            };
            find.Click += (s, e) => RfqGuarded(() => {
                // Finding contacts needs a website.
                if (website.Text.Trim().Length == 0) { Warn(RfqText.T("pickExhibitors")); return; }
                // The temporary supplier shares `working`, so found contacts land in the dialog's
                // copy. NoSave is set, and `fill` is passed so the list can be redrawn. Without a
                // name, the website serves as the name.
                RfqSupplier s2 = new RfqSupplier {
                    Key = "temp", Name = name.Text.Trim().Length > 0 ? name.Text.Trim() : website.Text.Trim(),
                    Website = website.Text.Trim(), Contacts = working,
                };
                RfqFindAndReview(form, new List<RfqContactTarget> {
                    new RfqContactTarget { Supplier = s2, NoSave = true,
                        Exhibitor = new FairExhibitor { Name = s2.Name, Website = s2.Website, Country = country.Text.Trim() } },
                }, fill);
            });

            // With right-to-left flow, Cancel is rightmost and Save sits to its left.
            FlowLayoutPanel buttons = new FlowLayoutPanel {
                Dock = DockStyle.Bottom, AutoSize = true,
                FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(6),
            };
            Button cancel = RfqButton(buttons, "cancel");
            cancel.DialogResult = DialogResult.Cancel;
            form.CancelButton = cancel;
            Button save = RfqButton(buttons, "save");
            save.Font = new Font(Font, FontStyle.Bold);
            save.Click += (s, e) => RfqGuarded(() => {
                if (name.Text.Trim().Length == 0) { Warn(RfqText.T("needName")); return; }
                RfqRequireWrite();
                // Only a new supplier is checked against existing websites; editing an existing
                // one never merges.
                RfqSupplier duplicate = isNew ? store.FindByWebsite(website.Text) : null;
                if (duplicate != null) {
                    // A supplier with this website already exists: the contacts
                    // typed here are added to it.
                    foreach (RfqContact c in working)
                        try { RfqStore.AddContact(duplicate, c.Kind, c.Value, c.SourceUrl, c.Evidence, c.Use, DateTime.UtcNow); }
                        catch (ArgumentException) { }
                    if (dnc.Checked) duplicate.DoNotContact = true;
                    supplier.Key = duplicate.Key; supplier.Name = duplicate.Name;
                    supplier.Contacts = duplicate.Contacts; supplier.DoNotContact = duplicate.DoNotContact;
                    RfqSave();
                    Quiet.Box(form, RfqText.F("existingSupplier", duplicate.Name), "Contoso Tools",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    form.DialogResult = DialogResult.OK;
                    form.Close();
                    return;
                }
                // A new supplier is created through `Upsert` with an empty key, and its fields are
                // then overwritten with the trimmed values. Its contact list is replaced by
                // `working`.
                RfqSupplier target = isNew
                    ? store.Upsert("", name.Text, country.Text, website.Text, brands.Text, "", "", "", DateTime.UtcNow)
                    : supplier;
                target.Name = name.Text.Trim();
                target.Country = country.Text.Trim();
                target.Website = website.Text.Trim();
                target.Brands = brands.Text.Trim();
                target.DoNotContact = dnc.Checked;
                target.Contacts = working;
                // For a new supplier, the key and other fields are copied back so the caller's
                // object refers to the stored record.
                if (isNew) {
                    supplier.Key = target.Key; supplier.Name = target.Name;
                    supplier.Contacts = target.Contacts; supplier.DoNotContact = target.DoNotContact;
                }
                RfqSave();
                form.DialogResult = DialogResult.OK;
                form.Close();
            });
            // Docking is laid out from the last-added control inward. The dialog buttons therefore
            // take the bottom edge first, the top grid the top edge, and the contact buttons sit
            // above the dialog buttons. The list, added first, fills what is left.
            form.Controls.Add(list);
            form.Controls.Add(contactButtons);
            form.Controls.Add(top);
            form.Controls.Add(buttons);
            // The list is filled once here; afterwards it is only redrawn by the contact handlers.
            fill();
            return form;
        }
    }
}
