/*
 * Provides a dialog for choosing an original catalogue part and, outside buyer mode, one or more
 * manufacturer offers for it, with the evidence for the highlighted offer shown below. Changing
 * the root brand or scope runs FillManufacturers, which rebuilds the manufacturer checklist and
 * then calls RefreshReferences. RefreshReferences searches the originals and can narrow them to
 * the anchors of a requested part, then calls RefreshOffers, which lists candidates for the
 * current original; ShowEvidence renders the highlighted one. The shared `filling` flag stops
 * selection events from cascading while a list is rebuilt. Guard runs before each catalogue step
 * and on a half-second timer, and callers read the Selected properties only after CaptureSelection
 * has checked the picks and the dialog closes with OK.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ValroLor
{
    internal class ManufacturerPickerForm : Form
    {
        /// <summary>
        /// Null until CaptureSelection succeeds; it is then reloaded from the catalogue by the id
        /// of the current reference row.
        /// </summary>
        internal CatalogPart SelectedOriginal { get; private set; }
        internal List<ManufacturerCandidate> SelectedCandidates { get; private set; }
        /// <summary>
        /// Null unless buyer mode is on and the preferences box is checked; it then holds between 1
        /// and 16 checked manufacturer names.
        /// </summary>
        internal List<string> SelectedManufacturers { get; private set; }
        internal List<CatalogPart> SelectedParts { get; private set; }
        private readonly ManufacturerCandidateSession session;
        /// <summary>
        /// Optional extra check run last in Guard; when null, only the plan and employee checks
        /// apply.
        /// </summary>
        private readonly Action require;
        /// <summary>
        /// Buyer mode returns the original itself as SelectedParts, shows the preferences box and
        /// skips the offer-count and room rules in CaptureSelection.
        /// </summary>
        private readonly bool buyer;
        /// <summary>
        /// Re-entrancy flag: while true, FillManufacturers, RefreshReferences and the root, scope
        /// and reference selection handlers return early, so rebuilding one list does not set off
        /// nested refreshes.
        /// </summary>
        private bool filling;
        /// <summary>
        /// When non-null, RefreshReferences keeps only references that share an anchor with the
        /// requested ids; if requestedPartIds is null, a one-element set is built from this id.
        /// </summary>
        private string requestedPartId;
        /// <summary>
        /// Also read by MatchText to badge an offer that is the requested part itself, and by the
        /// room check in CaptureSelection.
        /// </summary>
        private HashSet<string> requestedPartIds;

        private readonly ComboBox rootBrand = new ComboBox { Name = "manufacturer-root", DropDownStyle = ComboBoxStyle.DropDownList, Width = 150 };
        private readonly ComboBox scope = new ComboBox { Name = "manufacturer-scope", DropDownStyle = ComboBoxStyle.DropDownList, Width = 170 };
        private readonly TextBox query = new TextBox { Name = "manufacturer-query", Width = 250, MaxLength = 512 };
        private readonly CheckedListBox manufacturers = new CheckedListBox { Name = "manufacturer-checks", Dock = DockStyle.Fill, CheckOnClick = true, IntegralHeight = false, HorizontalScrollbar = true };
        private readonly CheckBox includeCandidates = new CheckBox { AutoSize = true, Checked = true };
        private readonly CheckBox preferences = new CheckBox { AutoSize = true };
        private readonly DataGridView requests = Grid("manufacturer-originals");
        private readonly DataGridView offers = Grid("manufacturer-offers");
        private readonly TextBox evidence = new TextBox { Name = "manufacturer-source-text", Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, WordWrap = false, ScrollBars = ScrollBars.Both };
        private readonly Label status = TextAccessController.Content(new Label { AutoSize = true, MaximumSize = new Size(1000, 0), UseMnemonic = false });
        private readonly Button accept = new Button { AutoSize = true };
        /// <summary>
        /// Reruns Guard every 500 ms while the dialog is shown, so a failing access check disables
        /// the dialog even when the user is idle.
        /// </summary>
        private readonly Timer timer = new Timer { Interval = 500 };
        private readonly Label severalHint = new Label { Name = "manufacturer-several-originals", AutoSize = true, Dock = DockStyle.Fill, Visible = false, UseMnemonic = false, Margin = new Padding(4, 2, 4, 4), ForeColor = Color.FromArgb(120, 70, 0) };
        private bool inventory;
        private string inventoryBrand = "";
        private string inventoryNumber = "";
        /// <summary>
        /// Inventory cap on the picks that take a slot, clamped to 0–16 by SetRoom; at 16 only the
        /// general limit of 16 picks applies.
        /// </summary>
        private int room = 16;
        private bool ownCounts = true;

        internal ManufacturerPickerForm(ManufacturerCandidateSession value, bool selectOriginal, string seed, Font font, Action guard)
        {
            session = value;
            buyer = selectOriginal;
            require = guard;
            SelectedParts = new List<CatalogPart>();
            SelectedCandidates = new List<ManufacturerCandidate>();
            Font = font;
            Text = ManufacturerText.T("title");
            Size = new Size(1250, 850);
            MinimumSize = new Size(940, 650);
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Color.FromArgb(247, 248, 243);
            AutoScaleMode = AutoScaleMode.Font;
            var top = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Padding = new Padding(8), BackColor = Color.FromArgb(245, 234, 193) };
            top.Controls.Add(Label(ManufacturerText.T("root")));
            top.Controls.Add(rootBrand);
            top.Controls.Add(Label(ManufacturerText.T("scope")));
            top.Controls.Add(scope);
            top.Controls.Add(query);
            var search = new Button { Text = ManufacturerText.T("search"), AutoSize = true };
            top.Controls.Add(search);
            includeCandidates.Text = ManufacturerText.T("candidates");
            top.Controls.Add(includeCandidates);
            // These six names must match exactly: SelectEquipmentBrand looks brands up here, and
            // RequestedAnchors walks the same list.
            rootBrand.Items.AddRange(new object[] { "CUMMINS", "DEUTZ", "VOLVO", "CATERPILLAR", "BOSCH", "PERKINS" });
            query.Text = seed ?? "";
            Columns(requests, new[] { "brand", "reference", "description" });
            offers.ReadOnly = false;
            offers.Columns.Add(new DataGridViewCheckBoxColumn { Name = "choose", HeaderText = "✓", Width = 45, AutoSizeMode = DataGridViewAutoSizeColumnMode.None });
            Columns(offers, new[] { "manufacturer", "offeredReference", "description", "qualification" });
            foreach (DataGridViewColumn column in offers.Columns) column.ReadOnly = column.Name != "choose";
            var left = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5 };
            left.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            left.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            left.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            left.RowStyles.Add(new RowStyle(SizeType.Percent, 40));
            left.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            left.RowStyles.Add(new RowStyle(SizeType.Percent, 60));
            left.Controls.Add(Label(ManufacturerText.T("original")), 0, 0);
            left.Controls.Add(severalHint, 0, 1);
            left.Controls.Add(requests, 0, 2);
            left.Controls.Add(Label(ManufacturerText.T(buyer ? "offersBuyer" : "offers")), 0, 3);
            left.Controls.Add(offers, 0, 4);
            var manufacturerPanel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Padding = new Padding(5) };
            manufacturerPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            manufacturerPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            manufacturerPanel.Controls.Add(Label(ManufacturerText.T("manufacturers")), 0, 0);
            manufacturerPanel.Controls.Add(manufacturers, 0, 1);
            var work = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1 };
            work.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 230));
            work.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            work.Controls.Add(manufacturerPanel, 0, 0);
            work.Controls.Add(left, 1, 0);
            var split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterDistance = 430, Panel1MinSize = 230, Panel2MinSize = 100 };
            split.Panel1.Controls.Add(work);
            split.Panel2.Controls.Add(evidence);
            var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, WrapContents = true, Padding = new Padding(8) };
            accept.Text = ManufacturerText.T(buyer ? "useBuyer" : "use");
            accept.Name = "manufacturer-use";
            // Visually a primary action; keyboard activation goes through AcceptButton.
            accept.BackColor = Color.FromArgb(239, 183, 0);
            bottom.Controls.Add(accept);
            var cancel = new Button { Text = SupplierDeskText.T("cancelPicker"), AutoSize = true, DialogResult = DialogResult.Cancel };
            bottom.Controls.Add(cancel);
            preferences.Text = ManufacturerText.T("preferences");
            preferences.Visible = buyer;
            bottom.Controls.Add(preferences);
            bottom.Controls.Add(status);
            Controls.Add(split);
            Controls.Add(top);
            Controls.Add(bottom);
            CancelButton = cancel;
            // Enter runs a search rather than accepting the selection.
            AcceptButton = search;
            // A root change resets the scope and checks every manufacturer again, while a scope
            // change keeps the current checks that are still listed.
            rootBrand.SelectedIndexChanged += (_, __) => { if (!filling) FillManufacturers(); };
            scope.SelectedIndexChanged += (_, __) => { if (!filling) FillManufacturers(false); };
            search.Click += (_, __) => RefreshReferences();
            includeCandidates.CheckedChanged += (_, __) => FillManufacturers(false);
            // ItemCheck fires before CheckedItems reflects the new state, so the refresh is posted
            // with BeginInvoke to run afterwards; BeginInvoke needs a window handle, hence the
            // IsHandleCreated test.
            manufacturers.ItemCheck += (_, __) =>
            {
                if (!filling && IsHandleCreated) BeginInvoke(new Action(RefreshReferences));
            };
            requests.SelectionChanged += (_, __) => { if (!filling) RefreshOffers(); };
            offers.SelectionChanged += (_, __) => ShowEvidence();
            // A checkbox cell only commits its value when the edit ends, so it is committed at
            // once here to keep the choose column current.
            offers.CurrentCellDirtyStateChanged += (_, __) =>
            {
                if (offers.IsCurrentCellDirty) offers.CommitEdit(DataGridViewDataErrorContexts.Commit);
            };
            // When CaptureSelection throws, its message goes to the status label and the dialog
            // stays open.
            accept.Click += (_, __) =>
            {
                try { CaptureSelection(); DialogResult = DialogResult.OK; Close(); }
                catch (Exception exception) { status.Text = exception.Message; }
            };
            timer.Tick += (_, __) =>
            {
                // A failing check disables accepting and all three lists and puts the reason in
                // the evidence pane.
                try { Guard(); }
                catch (Exception exception)
                {
                    accept.Enabled = false; requests.Enabled = false; offers.Enabled = false; manufacturers.Enabled = false;
                    evidence.Text = exception.Message;
                }
            };
            Shown += (_, __) =>
            {
                // Selecting index 0 raises SelectedIndexChanged, which loads manufacturers and
                // then references; if a brand was already selected before showing, only references
                // are refreshed.
                if (rootBrand.SelectedIndex < 0) rootBrand.SelectedIndex = 0; else RefreshReferences();
                timer.Start();
            };
            FormClosed += (_, __) => timer.Stop();
            status.Text = ManufacturerText.T(buyer ? "reviewBuyer" : "review");
        }
        private static Label Label(string text)
        {
            return new Label { Text = text, AutoSize = true, Margin = new Padding(4, 7, 4, 5), UseMnemonic = false };
        }
        internal static DataGridView Grid(string name)
        {
            return new DataGridView
            {
                Name = name, Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false,
                AllowUserToDeleteRows = false, RowHeadersVisible = false, MultiSelect = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect, AutoGenerateColumns = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                BackgroundColor = Color.White, AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize
            };
        }
        /// <summary>
        /// Description and qualification columns get fill weight 40 and the others 22; in the
        /// offers grid the fixed 45-pixel check column is followed by text columns splitting the
        /// width 22:22:40:40.
        /// </summary>
        internal static void Columns(DataGridView grid, IEnumerable<string> keys)
        {
            foreach (string key in keys)
            {
                grid.Columns.Add(new DataGridViewTextBoxColumn
                {
                    Name = key, HeaderText = ManufacturerText.Column(key), MinimumWidth = 70,
                    FillWeight = key == "description" || key == "qualification" ? 40 : 22
                });
            }
        }
        /// <summary>
        /// Any of the three checks may throw; every caller here either catches it and shows the
        /// message or lets it propagate to its own caller.
        /// </summary>
        private void Guard()
        {
            PlanAccess.Require("parts");
            EmployeeAccess.Require("data.read");
            if (require != null) require();
        }
        // Let the opening equipment switch the brand ("machine context").
        internal void SelectEquipmentBrand(string brand)
        {
            // A blank brand leaves the current root unchanged.
            if (string.IsNullOrWhiteSpace(brand)) return;
            brand = brand.Trim().ToUpperInvariant();
            // Brands of the Caterpillar and Volvo families collapse to their root names; any other
            // brand must equal a root after trimming and upper-casing, so " deutz " matches DEUTZ
            // and an unlisted brand does nothing.
            if (CaterpillarCatalog.Selected(brand)) brand = "CATERPILLAR";
            if (VolvoCatalog.IsVolvoBrand(brand)) brand = "VOLVO";
            int index = rootBrand.Items.IndexOf(brand);
            if (index >= 0)
            {
                // Setting an index that is already selected raises no event, so the manufacturer
                // list is reloaded directly.
                if (rootBrand.SelectedIndex == index) FillManufacturers();
                else rootBrand.SelectedIndex = index;
            }
        }
        /// <summary>
        /// Passing null lifts the restriction; either way the reference list is rebuilt at once.
        /// </summary>
        internal void RestrictToRequested(string partId)
        {
            requestedPartId = partId;
            requestedPartIds = partId == null ? null
                : new HashSet<string>(new[] { partId }, StringComparer.Ordinal);
            RefreshReferences();
        }
        /// <summary>
        /// Throws when the brand and number resolve to no catalogue part, with a message worded for
        /// inventory mode when it is on.
        /// </summary>
        private List<CatalogPart> RequestedReferences(string brand, string number)
        {
            Guard();
            List<CatalogPart> requested = ResolveOf(brand, number);
            if (requested.Count == 0) throw new InvalidOperationException(ManufacturerText.F((inventory ? "notInCatalogueInv" : "notInCatalogue"), (brand ?? "").Trim(), (number ?? "").Trim()));
            return requested;
        }
        /// <summary>
        /// Collects, for every resolved part, its anchors under each of the six roots into one
        /// ordinal set, so an anchor reached through several roots counts once; throws when none
        /// are found.
        /// </summary>
        private HashSet<string> RequestedAnchors(string brand, string number)
        {
            Guard();
            var anchors = new HashSet<string>(StringComparer.Ordinal);
            foreach (var request in RequestedReferences(brand, number))
                foreach (string root in new[] { "CUMMINS", "DEUTZ", "VOLVO", "CATERPILLAR", "BOSCH", "PERKINS" })
                    foreach (var part in AnchorsOf(request.Id, root)) anchors.Add(part.Id);
            if (anchors.Count == 0) throw new InvalidOperationException(ManufacturerText.F((inventory ? "noEquivalentInv" : "noEquivalent"), (brand ?? "").Trim(), (number ?? "").Trim()));
            return anchors;
        }
        /// <summary>
        /// Resolves the reference twice, once directly and once inside RequestedAnchors; either
        /// step may throw to the caller before any state is changed.
        /// </summary>
        internal void BindRequestedReference(string brand, string number)
        {
            var requested = RequestedReferences(brand, number);
            var anchors = RequestedAnchors(brand, number);
            requestedPartIds = new HashSet<string>(requested.Select(p => p.Id), StringComparer.Ordinal);
            // The first resolved part becomes the single fallback id; all resolved ids restrict
            // the list.
            requestedPartId = requested[0].Id;
            // Equipment context follows the requested product. A Volvo anchor is only Volvo context.
            var roots = anchors.Select(id => session.Catalog.Get(id).Brand).Select(b => VolvoCatalog.IsVolvoBrand(b) ? "VOLVO" : b).Distinct().ToList();
            if (roots.Count == 1) SelectEquipmentBrand(roots[0]); else SelectEquipmentBrand(brand);
            // Runs even when no root matched, so the new restriction always takes effect.
            RefreshReferences();
        }
        /// <summary>
        /// Checks a finished selection: the chosen original must be an anchor of the given
        /// reference, and every picked candidate must belong to that same original; either failure
        /// throws.
        /// </summary>
        internal void RequireRequestedAnchor(string brand, string number)
        {
            var anchors = RequestedAnchors(brand, number);
            if (SelectedOriginal == null || !anchors.Contains(SelectedOriginal.Id)) throw new InvalidOperationException(ManufacturerText.T("notListed"));
            if (SelectedCandidates.Any(candidate => candidate.Requested == null || candidate.Requested.Id != SelectedOriginal.Id))
                throw new InvalidOperationException(ManufacturerText.T("notSameOriginal"));
        }
        /// <summary>
        /// Index 0 is the "all" entry, so it and an empty selection both mean no scope.
        /// </summary>
        private string Scope { get { return scope.SelectedIndex <= 0 ? null : Convert.ToString(scope.SelectedItem); } }
        private List<string> CheckedManufacturers()
        {
            return manufacturers.CheckedItems.Cast<object>().Select(Convert.ToString).ToList();
        }
        /// <summary>
        /// Each catalogue query passes through CatalogueWait.Run with this form, and its result is
        /// returned unchanged.
        /// </summary>
        private List<string> ManufacturersOf(string root, string scope, bool include)
        {
            return CatalogueWait.Run(this, () => session.Manufacturers(root, scope, include));
        }
        private List<CatalogPart> SearchOf(string text, string root, string scope,
            List<string> makers, bool include, int limit)
        {
            return CatalogueWait.Run(this, () => session.Search(text, root, scope, makers, include, limit));
        }
        private List<ManufacturerCandidate> CandidatesOf(string id, List<string> makers, bool include)
        {
            return CatalogueWait.Run(this, () => session.Candidates(id, makers, include));
        }
        private List<CatalogPart> AnchorsOf(string id, string root)
        {
            return CatalogueWait.Run(this, () => session.OriginalAnchors(id, root));
        }
        private List<CatalogPart> ResolveOf(string brand, string number)
        {
            return CatalogueWait.Run(this, () => session.ResolveRequestedReferences(brand, number));
        }
        private void FillManufacturers()
        {
            FillManufacturers(true);
        }
        /// <summary>
        /// With resetScope false, only previously checked names that are still listed stay checked:
        /// checked {A, B} and a new list {B, C} leave only B checked.
        /// </summary>
        private void FillManufacturers(bool resetScope)
        {
            if (filling || rootBrand.SelectedIndex < 0) return;
            try
            {
                Guard();
                filling = true;
                string root = Convert.ToString(rootBrand.SelectedItem);
                // The VOLVO machine context offers a brand selector; other
                // brands deliberately do not scope sibling-brand evidence.
                if (resetScope)
                {
                    scope.Items.Clear();
                    scope.Items.Add(ManufacturerText.T("all"));
                    if (root == "VOLVO")
                        foreach (string volvoBrand in session.Catalog.Brands.Where(VolvoCatalog.IsVolvoBrand))
                            scope.Items.Add(volvoBrand);
                    scope.SelectedIndex = 0;
                }
                // Scope can only be changed under the VOLVO root; for other roots it stays on
                // "all".
                scope.Enabled = root == "VOLVO";
                // Checks are read before the list is cleared, because clearing loses them.
                HashSet<string> selected = new HashSet<string>(CheckedManufacturers(), StringComparer.Ordinal);
                manufacturers.Items.Clear();
                foreach (string maker in ManufacturersOf(root, Scope, includeCandidates.Checked))
                    manufacturers.Items.Add(maker, resetScope || selected.Contains(maker));
            }
            catch (Exception exception) { status.Text = exception.Message; }
            finally { filling = false; }
            // Runs after the finally block has cleared filling; otherwise its own filling test
            // would make it return at once.
            RefreshReferences();
        }
        private void RefreshReferences()
        {
            if (filling || rootBrand.SelectedIndex < 0) return;
            try
            {
                Guard();
                // The current original's id is saved so that the same row can be selected again
                // after the rebuild.
                string selected = requests.CurrentRow == null ? null : ((CatalogPart)requests.CurrentRow.Tag).Id;
                List<CatalogPart> references = SearchOf(query.Text, Convert.ToString(rootBrand.SelectedItem),
                    Scope, CheckedManufacturers(), includeCandidates.Checked, 500);
                if (requestedPartId != null)
                {
                    // Every reference that shares a source original with a requested
                    // alias is valid; the match badges disclose whether it is the same number or an equivalent.
                    var allowed = new HashSet<string>(
                        (requestedPartIds ?? new HashSet<string>(new[] { requestedPartId }, StringComparer.Ordinal))
                        .SelectMany(id => AnchorsOf(id, Convert.ToString(rootBrand.SelectedItem)))
                        .Select(p => p.Id), StringComparer.Ordinal);
                    // Keeps only references whose id is an anchor, under the current root, of some
                    // requested id.
                    references = references.Where(p => allowed.Contains(p.Id)).ToList();
                }
                // Raised while rows are added so that each selection change does not reload
                // offers; RefreshOffers runs once at the end.
                filling = true;
                requests.Rows.Clear();
                foreach (CatalogPart part in references)
                {
                    int index = requests.Rows.Add(part.Brand, part.DisplayNumber, part.Name);
                    requests.Rows[index].Tag = part;
                }
                var row = requests.Rows.Cast<DataGridViewRow>().FirstOrDefault(r => ((CatalogPart)r.Tag).Id == selected);
                // The previous selection is restored only if that original is still in the
                // results.
                if (row != null) requests.CurrentCell = row.Cells[0];
                filling = false;
                ShowSeveralHint();
                RefreshOffers();
            }
            catch (Exception exception)
            {
                // On failure both grids are emptied and accepting is disabled until a later
                // refresh succeeds.
                filling = false;
                requests.Rows.Clear();
                offers.Rows.Clear();
                ShowSeveralHint();
                evidence.Text = exception.Message;
                accept.Enabled = false;
            }
        }
        private void RefreshOffers()
        {
            try
            {
                Guard();
                // Offers always start cleared, so an empty reference list leaves no stale offers.
                offers.Rows.Clear();
                if (requests.CurrentRow != null)
                {
                    var request = (CatalogPart)requests.CurrentRow.Tag;
                    foreach (var proposal in CandidatesOf(request.Id, CheckedManufacturers(), includeCandidates.Checked))
                    {
                        // Each offer row starts unchecked, and its Tag keeps the candidate for
                        // ShowEvidence and CaptureSelection.
                        int index = offers.Rows.Add(false, proposal.Offered.Brand,
                            proposal.Offered.DisplayNumber, proposal.Offered.Name,
                            MatchText(proposal));
                        offers.Rows[index].Tag = proposal;
                    }
                }
                // Accept is enabled whenever an original is listed, even with no offers;
                // CaptureSelection enforces the pick counts.
                accept.Enabled = requests.Rows.Count > 0;
                ShowEvidence();
            }
            catch (Exception exception)
            {
                evidence.Text = exception.Message; accept.Enabled = false;
            }
        }
        private string MatchText(ManufacturerCandidate choice)
        {
            // An equivalent entry that points at the very part already in the inventory is the
            // same part under another number — worth saying so.
            if (inventory && requestedPartIds != null && choice.Offered != null
                && requestedPartIds.Contains(choice.Offered.Id)) return ManufacturerText.T("mSame");
            // Only an original wears the original badge. A genuinely unverified candidate
            // and a source cross-reference wear their own labels.
            if (choice.IsOriginal) return ManufacturerText.T("mOriginal");
            // Order matters: the inventory same-part badge wins, then original, unverified and
            // source cross-reference, with equivalent as the fallback.
            if (choice.Candidate) return ManufacturerText.T("mUnverified");
            if (choice.Assertions.Any(r => r.Kind == "source_cross_reference")) return CaterpillarText.T("sourceCrossReference");
            return ManufacturerText.T("mEquivalent");
        }
        // Inventory look-up: opened from the inventory, the picker is titled for that part
        // and adds its picks instead of becoming a purchase order's choice.
        internal void SetInventoryContext(string brand, string number)
        {
            // From here on the lookup and "not found" messages use the inventory wording, and the
            // accept button adds the picks.
            inventory = true;
            inventoryBrand = (brand ?? "").Trim();
            inventoryNumber = (number ?? "").Trim();
            Text = ManufacturerText.F("pickerInv", inventoryBrand, inventoryNumber);
            accept.Text = ManufacturerText.T("useAdd");
            ShowSeveralHint();
        }
        // Inventory only: how many alternatives the part may still gain, capped at sixteen.
        internal void SetRoom(int left, bool ownTakesRoom)
        {
            // Clamps to 0–16: left = 20 gives 16 and left = −3 gives 0. ownTakesRoom decides
            // whether a pick that is the requested part itself uses a slot.
            room = Math.Max(0, Math.Min(16, left));
            ownCounts = ownTakesRoom;
        }
        // When the inventory reference matches several lines, the user must hear which part
        // the alternatives go to. Shown whenever the reference list holds several lines.
        private void ShowSeveralHint()
        {
            // Outside inventory mode the hint stays hidden and empty.
            bool several = inventory && requests.Rows.Count > 1;
            severalHint.Text = several
                ? ManufacturerText.F("pickerSeveral", inventoryBrand, inventoryNumber, requests.Rows.Count) : "";
            severalHint.Visible = several;
        }
        /// <summary>
        /// Names a relation end by the brand and number of the requested or offered part; an id
        /// matching neither is shown raw.
        /// </summary>
        private static string PartLabel(ManufacturerCandidate choice, string id)
        {
            if (choice.Requested != null && choice.Requested.Id == id) return choice.Requested.Brand + " " + choice.Requested.DisplayNumber;
            if (choice.Offered != null && choice.Offered.Id == id) return choice.Offered.Brand + " " + choice.Offered.DisplayNumber;
            return id;
        }
        /// <summary>
        /// Unknown kinds are shown with underscores as spaces, so "made_by" becomes "made by"; null
        /// becomes an empty string.
        /// </summary>
        internal static string KindText(string kind)
        {
            switch (kind ?? "")
            {
                case "original": return ManufacturerText.T("mOriginal");
                case "supplier_equivalent": return ManufacturerText.T("kEquivalent");
                case "replaced_by": return ManufacturerText.T("kReplaced");
                case "candidate": return ManufacturerText.T("mUnverified");
                case "source_cross_reference": return ManufacturerText.T("kCross");
                default: return (kind ?? "").Replace("_", " ");
            }
        }
        /// <summary>
        /// Expects both Requested and Offered to be set. It writes a header of original, offer and
        /// caution, then either the offered part's own evidence for an original or, otherwise, each
        /// asserted relation with its evidence.
        /// </summary>
        internal static string SourceText(ManufacturerCandidate choice)
        {
            System.Text.StringBuilder text = new System.Text.StringBuilder();
            text.AppendLine(ManufacturerText.T("srcOriginal") + ": " + choice.Requested.Brand + " · " + choice.Requested.DisplayNumber);
            text.AppendLine(ManufacturerText.T("srcOffered") + ": " + choice.Offered.Brand + " · " + choice.Offered.DisplayNumber + " · " + choice.Offered.Name);
            text.AppendLine(ManufacturerText.T("caution"));
            // The Perkins notice is added when either end is a Perkins part.
            if (PerkinsCatalog.Selected(choice.Requested.Brand) || PerkinsCatalog.Selected(choice.Offered.Brand))
                text.AppendLine(PerkinsText.T("notice"));
            text.AppendLine();
            if (choice.IsOriginal)
            {
                foreach (CatalogEvidence evidence in choice.Offered.Evidence) AppendEvidence(text, evidence, "original");
            }
            else
            {
                foreach (CatalogRelation relation in choice.Assertions)
                {
                    text.AppendLine(PartLabel(choice, relation.FromId) + " -> " + PartLabel(choice, relation.ToId));
                    AppendEvidence(text, relation.Evidence, relation.Kind);
                }
            }
            if (choice.Candidate) text.AppendLine(ManufacturerText.T("mUnverified"));
            return text.ToString();
        }
        private static void AppendEvidence(System.Text.StringBuilder text, CatalogEvidence value, string kind)
        {
            text.AppendLine(ManufacturerText.T("srcRelation") + ": " + KindText(kind));
            // A relation without evidence still gets its kind line, followed by a "none" line.
            if (value == null) { text.AppendLine(ManufacturerText.T("srcNone")); return; }
            string title = ManufacturerText.SourceName(value.SourceId, value.Title);
            // Trimming spaces and dots drops a dangling separator: publisher "X" with an empty
            // edition gives "X · ", which trims to "X".
            string source = (value.Publisher + " · " + value.Edition).Trim(' ', '·');
            if (title != "") text.AppendLine(ManufacturerText.T("srcSource") + ": " + title);
            if (source != "") text.AppendLine(ManufacturerText.T("srcPublisher") + ": " + source);
            if (!string.IsNullOrWhiteSpace(value.Page)) text.AppendLine(ManufacturerText.T("srcPage") + ": " + value.Page);
            if (!string.IsNullOrWhiteSpace(value.Url)) text.AppendLine(value.Url);
            foreach (string note in ManufacturerText.NoteLines(value.Note)) text.AppendLine(note);
            if (value.Candidate) text.AppendLine(ManufacturerText.T("mUnverified"));
            text.AppendLine();
        }
        private void ShowEvidence()
        {
            try
            {
                Guard();
                // With no offer highlighted, the review prompt for the current mode is shown
                // instead.
                evidence.Text = offers.CurrentRow == null ? ManufacturerText.T(buyer ? "reviewBuyer" : "review")
                    : SourceText((ManufacturerCandidate)offers.CurrentRow.Tag);
            }
            catch (Exception exception) { evidence.Text = exception.Message; }
        }
        private void CaptureSelection()
        {
            // EndEdit commits any pending checkbox edit so the choose values read below are
            // current.
            Guard(); offers.EndEdit();
            if (requests.CurrentRow == null) throw new InvalidOperationException(ManufacturerText.T("pickOriginal"));
            SelectedOriginal = session.Catalog.Get(((CatalogPart)requests.CurrentRow.Tag).Id);
            SelectedManufacturers = buyer && preferences.Checked ? CheckedManufacturers() : null;
            // Buyer preferences must name 1 to 16 manufacturers.
            if (SelectedManufacturers != null && (SelectedManufacturers.Count == 0 || SelectedManufacturers.Count > 16))
                throw new InvalidOperationException(ManufacturerText.T("pickPreferences"));
            SelectedCandidates = offers.Rows.Cast<DataGridViewRow>()
                .Where(r => Convert.ToBoolean(r.Cells["choose"].Value ?? false))
                .Select(r => (ManufacturerCandidate)r.Tag).ToList();
            // Outside buyer mode, 1 to 16 offers must be ticked.
            if (!buyer && (SelectedCandidates.Count == 0 || SelectedCandidates.Count > 16))
                throw new InvalidOperationException(ManufacturerText.T("pickNone"));
            // The inventory cap: only picks that would land on the ledger count against the
            // room. Unless the own reference counts, a pick that is the requested part itself
            // does not take a slot.
            if (!buyer && room < 16 && SelectedCandidates.Count(c => ownCounts || requestedPartIds == null
                || c.Offered == null || !requestedPartIds.Contains(c.Offered.Id)) > room)
                throw new InvalidOperationException(ManufacturerText.F("pickRoom", room));
            // Buyer mode returns the original itself; otherwise the offered parts in grid order.
            SelectedParts = buyer ? new List<CatalogPart> { SelectedOriginal }
                : SelectedCandidates.Select(c => c.Offered).ToList();
            // Checks access again after the selection is built; if it throws, the accept handler
            // keeps the dialog open.
            Guard();
        }
        /// <summary>
        /// The timer is disposed with the form; FormClosed has already stopped it.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing) timer.Dispose(); base.Dispose(disposing); }
    }
}
