/*
 * Drives the warehouse parts of the main form and a catalogue detail view. It builds site pickers
 * for the inventory and sales pages, keeps them in step with the stock store ims and with plan and
 * employee access changes, and runs a modal dialog for creating, renaming, archiving and
 * transferring stock between sites. The shared flag whFilling is raised while combo boxes are
 * refilled, so their SelectedIndexChanged handlers ignore programmatic changes. Each filler saves
 * and restores the old value so that nested refills do not clear it early. BuildWarehouses creates
 * the combos the site helpers read; until then those helpers return early or fall back to
 * defaults.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace ValroLor
{
    public partial class MainForm
    {
        /// <summary>
        /// Rebuilds the detail text and the source-link list for the first selected search result.
        /// All three views are cleared first, so nothing stale remains when access is off, no
        /// catalogue is loaded or nothing is selected. An UnauthorizedAccessException raised
        /// partway through clears them again through ClearVolvoViews.
        /// </summary>
        private void ShowVolvoPart()
        {
            volvoDetails.Clear();
            volvoSources.Items.Clear();
            volvoOpenSource.Enabled = false;
            if (!VolvoAllowed || volvoSearchCatalog == null ||
                volvoResults.SelectedItems.Count == 0)
                return;
            try
            {
                var part = volvoResults.SelectedItems[0].Tag as CatalogPart;
                if (part == null)
                    return;
                var text = new StringBuilder();
                // Ordinal set of URLs already offered as sources. A link cited by the part, a
                // relation and an application is listed once, although its evidence text is
                // written each time.
                var urls = new HashSet<string>(StringComparer.Ordinal);
                // Writes one evidence block (publisher and title, edition and page, URL, note,
                // blank line) and adds nothing for null evidence. The URL becomes a source choice
                // only if it parses as an absolute http or https address with empty user info and
                // has not been added yet.
                Action<CatalogEvidence> addEvidence = e =>
                {
                    if (e == null)
                        return;
                    text.AppendLine(e.Publisher + " · " + e.Title);
                    text.AppendLine(e.Edition + " · " + e.Page);
                    text.AppendLine(e.Url);
                    text.AppendLine(e.Note);
                    text.AppendLine();
                    Uri uri;
                    // A relative path or an ftp address still appears in the text but is never
                    // offered as a source, and neither is a URL carrying user info.
                    if (Uri.TryCreate(e.Url, UriKind.Absolute, out uri) &&
                        uri.UserInfo == "" &&
                        (uri.Scheme == "http" || uri.Scheme == "https") &&
                        urls.Add(e.Url))
                        volvoSources.Items.Add(new VolvoSourceChoice
                        {
                            Url = e.Url,
                            Label = e.Publisher + " · " + e.Title
                        });
                };
                text.AppendLine(part.Brand + " " + part.DisplayNumber);
                text.AppendLine(part.Name);
                text.AppendLine(VolvoText.T("Candidate reference — verify current application and serial number."));
                text.AppendLine();
                text.AppendLine(VolvoText.T("SOURCE EVIDENCE"));
                foreach (CatalogEvidence evidence in part.Evidence)
                    addEvidence(evidence);
                text.AppendLine(VolvoText.T("DIRECT SUPPLIER COMPARISONS"));
                // Each relation is printed as from-part, kind, to-part. A relation with either end
                // not returned by Get is skipped together with its evidence.
                foreach (CatalogRelation relation in volvoSearchCatalog.Relations(part.Id))
                {
                    CatalogPart fromPart = volvoSearchCatalog.Get(relation.FromId);
                    CatalogPart toPart = volvoSearchCatalog.Get(relation.ToId);
                    if (fromPart != null && toPart != null)
                    {
                        text.AppendLine(fromPart.Brand + " " + fromPart.DisplayNumber +
                            " → " + relation.Kind + " → " +
                            toPart.Brand + " " + toPart.DisplayNumber);
                        addEvidence(relation.Evidence);
                    }
                }
                text.AppendLine(VolvoText.T("ENGINE / APPLICATION EVIDENCE"));
                List<CatalogApplication> applications =
                    volvoSearchCatalog.Applications(part.Id);
                // With no applications only the placeholder line is written, and the loop below
                // adds nothing.
                if (applications.Count == 0)
                    text.AppendLine(VolvoText.T("No engine-specific fitment evidence imported for this reference."));
                foreach (CatalogApplication application in applications)
                {
                    text.AppendLine(application.EngineBrand + " " + application.Family +
                        " " + application.Model + " · serial " +
                        application.SerialFrom + " — " + application.SerialTo);
                    addEvidence(application.Evidence);
                }
                volvoDetails.Text = text.ToString();
                // Preselect the first source when at least one was offered.
                if (volvoSources.Items.Count > 0)
                    volvoSources.SelectedIndex = 0;
            }
            catch (UnauthorizedAccessException)
            {
                ClearVolvoViews();
            }
        }

        /// <summary>
        /// Imports a folder-chosen catalogue bundle into the catalogue at its default directory. It
        /// runs only when the catalogue feature is allowed, the employee has data write access and
        /// ims is loaded and writable. The local-use checkbox state is passed with the bundle, and
        /// any failure is shown in the note label instead of propagating.
        /// </summary>
        private void ImportVolvoCatalogue()
        {
            if (!VolvoAllowed || !EmployeeAccess.Has("data.write") ||
                ims == null || !ims.Loaded || ims.ReadOnly)
                return;
            using (var dlg = new FolderBrowserDialog
            {
                Description = VolvoText.T("Select a permitted Volvo catalogue bundle")
            })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK)
                    return;
                try
                {
                    VolvoCatalog.Load(VolvoCatalog.DefaultDirectory)
                        .ImportBundle(dlg.SelectedPath, volvoLocalUse.Checked);
                    // Dropping the cached search catalogue makes EnsureVolvoLoaded load it again,
                    // so the newly imported bundle becomes searchable.
                    volvoSearchCatalog = null;
                    EnsureVolvoLoaded();
                }
                catch (Exception ex)
                {
                    volvoNote.Text = ex.Message;
                }
            }
        }

        /// <summary>
        /// Creates the site row on the inventory page (label, combo, manage button) and the one on
        /// the sales page (label, combo), wires their handlers and the access-change refresh, then
        /// fills everything once through ApplyWarehouseLanguage. Label and button texts stay empty
        /// until that call.
        /// </summary>
        private void BuildWarehouses()
        {
            var invRow = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                WrapContents = true,
                Padding = new Padding(6, 3, 6, 2)
            };
            whInventoryLabel = new Label
            {
                AutoSize = true,
                Margin = new Padding(0, 4, 6, 0)
            };
            whInventory = new ComboBox
            {
                Width = 230,
                DropDownStyle = ComboBoxStyle.DropDownList,
                Margin = new Padding(0, 0, 6, 0)
            };
            whManageButton = new Button
            {
                AutoSize = true,
                MinimumSize = new Size(130, 25),
                MaximumSize = new Size(0, 25),
                FlatStyle = FlatStyle.System,
                Margin = new Padding(0)
            };
            invRow.Controls.AddRange(new Control[] { whInventoryLabel, whInventory, whManageButton });
            pgInv.Controls.Add(invRow);

            var salesRow = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                WrapContents = true,
                Padding = new Padding(8, 3, 6, 3)
            };
            whSalesLabel = new Label
            {
                AutoSize = true,
                Margin = new Padding(0, 4, 6, 0)
            };
            whSales = new ComboBox
            {
                Width = 280,
                DropDownStyle = ComboBoxStyle.DropDownList,
                Margin = new Padding(0)
            };
            salesRow.Controls.AddRange(new Control[] { whSalesLabel, whSales });
            pgSales.Controls.Add(salesRow);

            // Changing the inventory site refreshes the list. In receive mode the mode is entered
            // again, and in edit mode the edited quantity is reloaded, because both depend on the
            // chosen site.
            whInventory.SelectedIndexChanged += (s, e) =>
            {
                if (whFilling)
                    return;
                RefreshInventory();
                if (invModeKey == "receive")
                    InvMode(invModeKey);
                else if (invModeKey == "edit")
                    InvEditQuantityLoad();
            };
            // A user's pick moves the current sale to that site and looks up its stock again. The
            // pick is ignored during refills, for read-only sales and when no sale is open.
            whSales.SelectedIndexChanged += (s, e) =>
            {
                if (whFilling || sReadOnly || sCur == null)
                    return;
                sCur.WarehouseId = WarehouseSalesId();
                FindStockForSale();
            };
            whManageButton.Click += (s, e) => ShowWarehouses();
            fHist.Columns.Add("", ReadableFairResults);

            // The access events may fire off the UI thread, so the refresh is posted with
            // BeginInvoke when needed. An InvalidOperationException from posting to a handle that
            // is going away is swallowed. Nothing runs once the form is disposed or before its
            // handle exists.
            EventHandler changed = (s, e) =>
            {
                if (IsDisposed || !IsHandleCreated)
                    return;
                if (InvokeRequired)
                {
                    try
                    {
                        BeginInvoke(new Action(ApplyWarehouseLanguage));
                    }
                    catch (InvalidOperationException)
                    {
                    }
                }
                else
                    ApplyWarehouseLanguage();
            };
            PlanAccess.Changed += changed;
            EmployeeAccess.Changed += changed;
            // Unsubscribe on close so these events stop calling into this form once it is gone.
            FormClosed += (s, e) =>
            {
                PlanAccess.Changed -= changed;
                EmployeeAccess.Changed -= changed;
            };
            ApplyWarehouseLanguage();
        }

        /// <summary>
        /// An empty string means the all-sites entry, and it is also returned when the combo does
        /// not exist yet or nothing is selected.
        /// </summary>
        private string WarehouseFilterId()
        {
            var choice = whInventory == null ? null : whInventory.SelectedItem as WarehouseChoice;
            return choice != null ? choice.Id : "";
        }

        /// <summary>
        /// Falls back from the combo choice to the current sale's own site, and then to "main".
        /// </summary>
        private string WarehouseSalesId()
        {
            var choice = whSales == null ? null : whSales.SelectedItem as WarehouseChoice;
            if (choice != null)
                return choice.Id;
            if (sCur != null)
                return sCur.WarehouseId;
            return "main";
        }

        /// <summary>
        /// Stock writes need a concrete site, so the all-sites filter "" is mapped to "main".
        /// </summary>
        private string WarehouseInventoryWriteId()
        {
            string id = WarehouseFilterId();
            return id != "" ? id : "main";
        }

        /// <summary>
        /// With a site chosen, the quantity comes from ims for that site; with all sites it is the
        /// item's Qty. An item whose Qty is 12 therefore shows 12 under all sites and whatever
        /// WarehouseQuantity reports once a site is picked.
        /// </summary>
        private decimal WarehouseShownQuantity(ImsItem item)
        {
            string id = WarehouseFilterId();
            if (id != "")
                return ims.WarehouseQuantity(item.Id, id);
            return item.Qty;
        }

        /// <summary>
        /// Moves the inventory filter from all sites to "main" and does nothing if a concrete site
        /// is already chosen. If no "main" entry is listed, the selection stays on all sites and
        /// the inventory is still refreshed.
        /// </summary>
        private void WarehouseEnsureInventoryTarget()
        {
            if (whInventory == null || WarehouseFilterId() != "")
                return;
            bool filling = whFilling;
            whFilling = true;
            try
            {
                for (int i = 0; i < whInventory.Items.Count; i++)
                {
                    if (((WarehouseChoice)whInventory.Items[i]).Id == "main")
                    {
                        whInventory.SelectedIndex = i;
                        break;
                    }
                }
            }
            finally
            {
                whFilling = filling;
            }
            // The combo handler was suppressed during the switch, so the inventory is refreshed
            // here, after whFilling is restored.
            RefreshInventory();
        }

        /// <summary>
        /// Refills the sales site combo for the current sale, using "main" when no sale is open.
        /// The combo is enabled only for editable sales and for employees with data write access.
        /// </summary>
        private void WarehouseLoadSalesSelection()
        {
            if (whSales == null || ims == null)
                return;
            bool filling = whFilling;
            whFilling = true;
            try
            {
                string id = sCur == null ? "main" : sCur.WarehouseId;
                whSales.Items.Clear();
                // && binds tighter than ||. A site is listed if it is the sale's own site, even
                // when archived or not writable, so an existing sale still shows its site; any
                // other site must be both active and writable.
                foreach (WarehouseSite site in ims.Warehouses().Where(w =>
                    w.Id == id || w.Active && ims.WarehouseCanWrite(w.Id)))
                {
                    whSales.Items.Add(new WarehouseChoice
                    {
                        Id = site.Id,
                        Name = ims.WarehouseName(site.Id) +
                            (!site.Active ? " (" + WarehouseText.T("whArchived") + ")" : "")
                    });
                }
                for (int i = 0; i < whSales.Items.Count; i++)
                {
                    if (((WarehouseChoice)whSales.Items[i]).Id == id)
                        whSales.SelectedIndex = i;
                }
                whSales.Enabled = !sReadOnly && EmployeeAccess.Has("data.write");
            }
            finally
            {
                whFilling = filling;
            }
        }

        /// <summary>
        /// Rebuilds both site pickers in the current language and access state. The inventory combo
        /// gets the all-sites entry first, then every site with archived ones tagged, and the
        /// previous selection is restored. The history column title, the sales combo and the
        /// inventory editor's site list are refreshed as well. Errors go to Warn unless
        /// Quiet.Forced is set.
        /// </summary>
        private void ApplyWarehouseLanguage()
        {
            if (whInventory == null || ims == null)
                return;
            bool filling = whFilling;
            whFilling = true;
            try
            {
                // The selection is read before Items.Clear, which would reset it.
                string current = WarehouseFilterId();
                whInventoryLabel.Text = whSalesLabel.Text = WarehouseText.T("whSite");
                whManageButton.Text = WarehouseText.T("whManage");
                whInventory.Items.Clear();
                whInventory.Items.Add(new WarehouseChoice { Id = "", Name = WarehouseText.T("whAll") });
                foreach (WarehouseSite site in ims.Warehouses())
                {
                    whInventory.Items.Add(new WarehouseChoice
                    {
                        Id = site.Id,
                        Name = ims.WarehouseName(site.Id) +
                            (!site.Active ? " (" + WarehouseText.T("whArchived") + ")" : "")
                    });
                }
                for (int i = 0; i < whInventory.Items.Count; i++)
                {
                    if (((WarehouseChoice)whInventory.Items[i]).Id == current)
                        whInventory.SelectedIndex = i;
                }
                // The previous site may no longer be listed; index 0 is then used, which is the
                // all-sites entry.
                if (whInventory.SelectedIndex < 0)
                    whInventory.SelectedIndex = 0;
                // Column 9 of the history list shows the site and is retitled only when the list
                // has that many columns.
                if (fHist.Columns.Count > 9)
                    fHist.Columns[9].Text = WarehouseText.T("whSite");
                WarehouseLoadSalesSelection();
                InvEditWarehousesChanged();
            }
            catch (Exception ex)
            {
                if (!Quiet.Forced)
                    Warn(ex.Message);
            }
            finally
            {
                whFilling = filling;
            }
        }

        /// <summary>
        /// Adds a system-styled button with localized text to parent and returns it. Its height is
        /// fixed at 25, and its width starts at 75 and grows with the text.
        /// </summary>
        private static Button WarehouseButton(Control parent, string key)
        {
            var button = new Button
            {
                Text = WarehouseText.T(key),
                AutoSize = true,
                MinimumSize = new Size(75, 25),
                MaximumSize = new Size(0, 25),
                FlatStyle = FlatStyle.System,
                Margin = new Padding(0, 2, 6, 2)
            };
            parent.Controls.Add(button);
            return button;
        }

        /// <summary>
        /// Shows the modal site manager: site list, name field with create, rename and archive, a
        /// transfer form (from, to, item, quantity, note), a status line and a close button. Each
        /// action calls ims, then refills the dialog and calls ApplyWarehouseLanguage so the main
        /// form's pickers match. Action errors appear on the status line; errors while building or
        /// showing the dialog go to Warn.
        /// </summary>
        private void ShowWarehouses()
        {
            try
            {
                using (var dialog = new Form
                {
                    Text = WarehouseText.T("whTitle"),
                    Size = new Size(930, 680),
                    MinimumSize = new Size(760, 560),
                    StartPosition = FormStartPosition.CenterParent,
                    Font = Font,
                    ShowInTaskbar = false
                })
                {
                    var body = new TableLayoutPanel
                    {
                        Name = "warehouseBody",
                        Dock = DockStyle.Fill,
                        ColumnCount = 1,
                        RowCount = 7,
                        Padding = new Padding(8)
                    };
                    // One full-width column and seven rows. Only row 1, the site list, stretches;
                    // the intro row and the five rows below the list size to their content.
                    body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
                    body.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                    body.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
                    for (int r = 0; r < 5; r++)
                        body.RowStyles.Add(new RowStyle(SizeType.AutoSize));

                    PlanLease plan = PlanAccess.Current;
                    var intro = new Label
                    {
                        AutoSize = true,
                        Dock = DockStyle.Fill,
                        MaximumSize = new Size(880, 0),
                        Text = WarehouseText.T("whIntro") + "\r\n" + WarehouseText.F("whLimit",
                            plan == null ? "1"
                            : plan.MaxWarehouses < 0 ? WarehouseText.T("whUnlimited")
                            : plan.MaxWarehouses.ToString(CultureInfo.CurrentCulture)),
                        UseMnemonic = false
                    };
                    var list = new ListView
                    {
                        Dock = DockStyle.Fill,
                        FullRowSelect = true,
                        View = View.Details,
                        HideSelection = false,
                        MultiSelect = false,
                        GridLines = true
                    };
                    list.Columns.Add(WarehouseText.T("whName"), 280);
                    list.Columns.Add(WarehouseText.T("whStatus"), 260);
                    list.Columns.Add("ID", ContactListLimit);

                    var edit = new FlowLayoutPanel
                    {
                        AutoSize = true,
                        Dock = DockStyle.Fill,
                        WrapContents = true
                    };
                    var name = new TextBox { Width = 230, Margin = new Padding(0, 3, 6, 0) };
                    edit.Controls.Add(name);
                    Button create = WarehouseButton(edit, "whCreate");
                    Button rename = WarehouseButton(edit, "whRename");
                    Button archive = WarehouseButton(edit, "whArchive");

                    var transfer = new FlowLayoutPanel
                    {
                        AutoSize = true,
                        Dock = DockStyle.Fill,
                        WrapContents = true
                    };
                    // Builds a labelled combo inside a fixed-height panel on the transfer row and
                    // returns the combo.
                    Func<string, int, ComboBox> addCombo = (key, width) =>
                    {
                        var panel = new Panel
                        {
                            Width = width,
                            Height = 47,
                            Margin = new Padding(0, 4, 8, 0)
                        };
                        panel.Controls.Add(new Label
                        {
                            Text = WarehouseText.T(key),
                            Dock = DockStyle.Top,
                            Height = 22
                        });
                        var combo = new ComboBox
                        {
                            Dock = DockStyle.Bottom,
                            DropDownStyle = ComboBoxStyle.DropDownList
                        };
                        panel.Controls.Add(combo);
                        transfer.Controls.Add(panel);
                        return combo;
                    };
                    ComboBox fromBox = addCombo("whFrom", 180);
                    ComboBox toBox = addCombo("whTo", 180);
                    ComboBox itemBox = addCombo("whItem", 310);
                    // Items are listed by number, with the id stored as invariant text; available
                    // and the transfer handler parse it back the same way.
                    foreach (ImsItem it in ims.Items.Values.OrderBy(i => i.Number))
                    {
                        itemBox.Items.Add(new WarehouseChoice
                        {
                            Id = it.Id.ToString(CultureInfo.InvariantCulture),
                            Name = it.Number + " · " + it.Name
                        });
                    }
                    if (itemBox.Items.Count > 0)
                        itemBox.SelectedIndex = 0;

                    var amountRow = new FlowLayoutPanel
                    {
                        AutoSize = true,
                        Dock = DockStyle.Fill,
                        WrapContents = true
                    };
                    amountRow.Controls.Add(new Label
                    {
                        Text = WarehouseText.T("whQuantity"),
                        AutoSize = true,
                        Margin = new Padding(0, 6, 4, 0)
                    });
                    var quantity = new TextBox { Width = 90, Margin = new Padding(0, 3, 10, 0) };
                    amountRow.Controls.Add(quantity);
                    amountRow.Controls.Add(new Label
                    {
                        Text = WarehouseText.T("whNote"),
                        AutoSize = true,
                        Margin = new Padding(0, 6, 4, 0)
                    });
                    var note = new TextBox { Width = ContactListLimit, Margin = new Padding(0, 3, 10, 0) };
                    amountRow.Controls.Add(note);
                    Button move = WarehouseButton(amountRow, "whTransfer");

                    Label status = TextAccessController.Content(new Label
                    {
                        Name = "whTransferStatus",
                        AutoSize = true,
                        MaximumSize = new Size(880, 0),
                        Dock = DockStyle.Fill,
                        Margin = new Padding(0, 6, 0, 6),
                        UseMnemonic = false
                    });

                    // Shows the chosen item's quantity at the source site and leaves the status
                    // line unchanged while either combo has no selection.
                    Action available = () =>
                    {
                        var fromChoice = fromBox.SelectedItem as WarehouseChoice;
                        var itemChoice = itemBox.SelectedItem as WarehouseChoice;
                        if (fromChoice != null && itemChoice != null)
                            status.Text = WarehouseText.F("whAvailable",
                                Qty(ims.WarehouseQuantity(
                                    int.Parse(itemChoice.Id, CultureInfo.InvariantCulture),
                                    fromChoice.Id)));
                    };
                    fromBox.SelectedIndexChanged += (s, e) => available();
                    itemBox.SelectedIndexChanged += (s, e) => available();

                    var buttons = new FlowLayoutPanel
                    {
                        AutoSize = true,
                        Dock = DockStyle.Fill,
                        FlowDirection = FlowDirection.RightToLeft
                    };
                    Button close = WarehouseButton(buttons, "btnClose");
                    close.Name = "warehouseClose";
                    close.Text = L.T("btnClose");
                    close.Click += (s, e) => dialog.Close();

                    body.Controls.Add(intro, 0, 0);
                    body.Controls.Add(list, 0, 1);
                    body.Controls.Add(edit, 0, 2);
                    body.Controls.Add(transfer, 0, 3);
                    body.Controls.Add(amountRow, 0, 4);
                    body.Controls.Add(status, 0, 5);
                    body.Controls.Add(buttons, 0, 6);
                    dialog.Controls.Add(body);

                    // Returns the site behind the first selected row, or null when nothing is
                    // selected.
                    Func<WarehouseSite> selected = () =>
                        list.SelectedItems.Count != 0
                            ? list.SelectedItems[0].Tag as WarehouseSite
                            : null;

                    // Reloads the list and both site combos from ims and reselects the previously
                    // selected site, or "main" when nothing was selected. The source combo lists
                    // every site, archived ones included, while the destination combo lists only
                    // active sites ims allows writing to. The buttons are then enabled from plan
                    // and permission checks.
                    Action fill = () =>
                    {
                        string selectedId = selected() == null ? "main" : selected().Id;
                        list.Items.Clear();
                        fromBox.Items.Clear();
                        toBox.Items.Clear();
                        foreach (WarehouseSite site in ims.Warehouses())
                        {
                            string siteName = ims.WarehouseName(site.Id);
                            string siteState = !site.Active ? WarehouseText.T("whArchived")
                                : ims.WarehouseCanWrite(site.Id) ? WarehouseText.T("whActive")
                                : WarehouseText.T("whReadOnly");
                            var row = new ListViewItem(new[] { siteName, siteState, site.Id });
                            row.Tag = site;
                            list.Items.Add(row);
                            if (site.Id == selectedId)
                                row.Selected = true;
                            fromBox.Items.Add(new WarehouseChoice { Id = site.Id, Name = siteName });
                            if (site.Active && ims.WarehouseCanWrite(site.Id))
                                toBox.Items.Add(new WarehouseChoice { Id = site.Id, Name = siteName });
                        }
                        if (fromBox.Items.Count > 0)
                            fromBox.SelectedIndex = 0;
                        // Example: with main and north listed in that order and both writable, the
                        // source defaults to main and the destination to north. With one writable
                        // site, the destination is that site.
                        if (toBox.Items.Count > 0)
                            toBox.SelectedIndex = Math.Min(1, toBox.Items.Count - 1);
                        // Create, transfer and archive need the warehouses plan feature,
                        // warehouses write permission and a writable store. Rename needs only the
                        // permission and a writable store.
                        bool canManage = PlanAccess.Has("warehouses") &&
                            EmployeeAccess.Has("warehouses.write") && !ims.ReadOnly;
                        create.Enabled = move.Enabled = canManage;
                        rename.Enabled = EmployeeAccess.Has("warehouses.write") && !ims.ReadOnly;
                        archive.Enabled = canManage;
                    };

                    // Copies the selected site's name into the edit box and labels the archive
                    // button as archive or restore, depending on whether the site is active.
                    list.SelectedIndexChanged += (s, e) =>
                    {
                        WarehouseSite site = selected();
                        if (site == null)
                            return;
                        name.Text = ims.WarehouseName(site.Id);
                        archive.Text = WarehouseText.T(site.Active ? "whArchive" : "whRestore");
                    };
                    create.Click += (s, e) =>
                    {
                        try
                        {
                            ims.CreateWarehouse(name.Text);
                            fill();
                            ApplyWarehouseLanguage();
                        }
                        catch (Exception ex)
                        {
                            status.Text = ex.Message;
                        }
                    };
                    rename.Click += (s, e) =>
                    {
                        WarehouseSite site = selected();
                        if (site == null)
                            return;
                        try
                        {
                            ims.RenameWarehouse(site.Id, name.Text);
                            fill();
                            ApplyWarehouseLanguage();
                        }
                        catch (Exception ex)
                        {
                            status.Text = ex.Message;
                        }
                    };
                    archive.Click += (s, e) =>
                    {
                        WarehouseSite site = selected();
                        if (site == null)
                            return;
                        try
                        {
                            // Toggles the site's state: an active site is archived and an archived
                            // site is restored.
                            ims.SetWarehouseActive(site.Id, !site.Active);
                            fill();
                            ApplyWarehouseLanguage();
                        }
                        catch (Exception ex)
                        {
                            status.Text = ex.Message;
                        }
                    };

                    // These values persist across clicks. A transfer keeps its operation id while
                    // the same inputs are retried after a failure, and it gets a new id as soon as
                    // any input changes.
                    string lastPayload = "";
                    string operation = "";
                    move.Click += (s, e) =>
                    {
                        try
                        {
                            var fromChoice = fromBox.SelectedItem as WarehouseChoice;
                            var toChoice = toBox.SelectedItem as WarehouseChoice;
                            var itemChoice = itemBox.SelectedItem as WarehouseChoice;
                            if (fromChoice == null || toChoice == null || itemChoice == null)
                                throw new InvalidOperationException(WarehouseText.T("whErrTransfer"));
                            decimal amount = ParseDec(quantity.Text);
                            // Example: moving 5 units of item 42 from main to north with the note
                            // restock gives main|north|42|5|restock. Clicking again with that
                            // payload after an exception sends the same WTR- id.
                            string payload = fromChoice.Id + "|" + toChoice.Id + "|" + itemChoice.Id + "|" +
                                amount.ToString(CultureInfo.InvariantCulture) + "|" + note.Text.Trim();
                            if (payload != lastPayload)
                            {
                                operation = "WTR-" + Guid.NewGuid().ToString("N");
                                lastPayload = payload;
                            }
                            ims.TransferWarehouse(operation,
                                int.Parse(itemChoice.Id, CultureInfo.InvariantCulture),
                                amount, fromChoice.Id, toChoice.Id, note.Text);
                            // Clearing after a success means an identical transfer entered next is
                            // treated as a new one and gets a new id.
                            lastPayload = "";
                            status.Text = WarehouseText.T("whTransferred");
                            AfterStockChange();
                            ApplyWarehouseLanguage();
                        }
                        catch (Exception ex)
                        {
                            status.Text = ex.Message;
                        }
                    };

                    // Keeps the intro and status labels wrapping at the dialog width minus 32, and
                    // never narrower than ContactListLimit.
                    dialog.Resize += (s, e) =>
                    {
                        intro.MaximumSize = status.MaximumSize =
                            new Size(Math.Max(ContactListLimit, dialog.ClientSize.Width - 32), 0);
                    };

                    PlanFeatureNotice planNotice = MountPlanNotice(dialog, "warehouses");
                    // Reapplies access: refreshes the plan notice and the limit text (no plan
                    // shows 0 here), and refills or empties the list depending on stock read
                    // access. The content rows are enabled only when the warehouses feature is
                    // also available. The button row is left out, so Close stays usable.
                    Action refreshAccess = () =>
                    {
                        planNotice.RefreshAccess();
                        PlanLease lease = PlanAccess.Current;
                        intro.Text = WarehouseText.T("whIntro") + "\r\n" + WarehouseText.F("whLimit",
                            lease == null ? "0"
                            : lease.MaxWarehouses < 0 ? WarehouseText.T("whUnlimited")
                            : lease.MaxWarehouses.ToString(CultureInfo.CurrentCulture));
                        bool canRead = PlanAccess.Has("stock") && EmployeeAccess.Has("stock.read");
                        if (canRead)
                            fill();
                        else
                            list.Items.Clear();
                        bool usable = canRead && PlanAccess.Has("warehouses");
                        intro.Enabled = list.Enabled = edit.Enabled = transfer.Enabled =
                            amountRow.Enabled = status.Enabled = usable;
                    };
                    // Registered with ObservePlanDialog and also run once, so the dialog opens in
                    // the current access state.
                    ObservePlanDialog(dialog, refreshAccess);
                    refreshAccess();
                    Quiet.Place(dialog, this);
                    dialog.ShowDialog(this);
                }
            }
            catch (Exception ex)
            {
                Warn(ex.Message);
            }
        }

        /// <summary>
        /// Non-throwing check for the finder: it needs the parts plan feature and data read
        /// permission.
        /// </summary>
        private static bool FinderReadAllowed
        {
            get
            {
                return PlanAccess.Has("parts") && EmployeeAccess.Has("data.read");
            }
        }

        /// <summary>
        /// Require form of FinderReadAllowed; the plan feature is checked before the employee
        /// permission.
        /// </summary>
        private static void RequireFinderRead()
        {
            PlanAccess.Require("parts");
            EmployeeAccess.Require("data.read");
        }

        /// <summary>
        /// Imports reading needs the imports plan feature, then data read permission.
        /// </summary>
        private static void RequireImportsRead()
        {
            PlanAccess.Require("imports");
            EmployeeAccess.Require("data.read");
        }

        /// <summary>
        /// Landed-cost writes need the landed feature plus both the landed and the general data
        /// write permissions, checked in that order.
        /// </summary>
        private static void RequireLandedWrite()
        {
            PlanAccess.Require("landed");
            EmployeeAccess.Require("landed.write");
            EmployeeAccess.Require("data.write");
        }

        /// <summary>
        /// Shipment tracking needs the shipments feature, then shipments read permission.
        /// </summary>
        private static void RequireTrackingRead()
        {
            PlanAccess.Require("shipments");
            EmployeeAccess.Require("shipments.read");
        }

        /// <summary>
        /// Makes pendingFinderData the active data set and rebuilds finder state from it. Nothing
        /// happens when the form is closing, finder read access is off, nothing is pending, or the
        /// same object is already active. Variants and stock are reset before the makes are
        /// refilled, and the catalogue search runs again only when the finder is ready and the
        /// catalogue finder is selected.
        /// </summary>
        private void PublishFinderCatalogue()
        {
            if (IsDisposed || Disposing || !FinderReadAllowed)
                return;
            if (pendingFinderData == null)
                return;
            if (TrialCatalogue.IsActive)
            {
                // Never let catch-up or an in-flight resolution replace one
                // brand's presentation with another brand's licensed data.
                if (pendingFinderData.VaultBrand != TrialVault.Brand(
                        brandBox.SelectedItem as string) ||
                    string.IsNullOrEmpty(pendingFinderData.VaultScope)
                    || pendingFinderData.VaultScope !=
                       TrialVault.ActiveScope())
                    return;
            }
            // Publishing the same object again would repeat every reset and rebuild below with no
            // change in data.
            if (object.ReferenceEquals(data, pendingFinderData))
                return;
            data = pendingFinderData;
            ResetPartVariantCatalogue();
            RefreshFinderStock();
            if (!CatalogueFinderSelected)
                status.Text = StatusText();
            // The finder inputs are enabled once data is present.
            partBox.Enabled = machPartBox.Enabled = modelBox.Enabled =
                makeBox.Enabled = typeBox.Enabled = listBox.Enabled = true;
            FillMakes();
            if (consistentFinderReady && CatalogueFinderSelected)
            {
                EnsureFinderCatalogue();
                RunPartSearch();
            }
            InvCatalogueChanged();
            // With ShotFile set, screenshots are taken instead of starting the catalogue prebuild.
            if (ShotFile != null)
                TakeShots();
            else
                StartCataloguePrebuild();
        }
    }
}
