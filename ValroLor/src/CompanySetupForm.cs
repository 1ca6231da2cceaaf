/*
 * Runs a five-page wizard that edits a working copy of the company profile: country, language and
 * currency; company details, tax rate and an identifier grid; invoice layout; role; and a
 * read-only review. FillFields pushes the draft into the controls while the loading flag is
 * raised, so those programmatic changes are not taken as user choices. ReadFields pulls the
 * controls back into the draft before any step that needs current values: presets, layout editing,
 * review and save. Changing the country passes the draft to CompanyProfileStore.ChangeCountry and
 * may re-suggest language, currency and tax. Save writes the profile with the tax text, may
 * confirm the base currency, and closes with OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ValroLor {
    /// <summary>
    /// Modal dialog whose result is DialogResult.OK only after SaveDraft has stored the profile.
    /// </summary>
    internal sealed class CompanySetupForm : Form {
        static string T(string key) { return CompanySetupText.T(key); }
        private readonly ImsStore ims;
        /// <summary>
        /// Working profile edited by every page; EditLayout replaces it with the object returned by
        /// the layout editor.
        /// </summary>
        private CompanyProfile draft;
        private readonly TabControl pages = new TabControl { Name = "companySetupPages", Dock = DockStyle.Fill };
        private readonly ComboBox country = new ComboBox { Name = "companyCountry", DropDownStyle = ComboBoxStyle.DropDownList, Width = 440 };
        private readonly ComboBox language = new ComboBox { Name = "companyLanguage", DropDownStyle = ComboBoxStyle.DropDownList, Width = 440 };
        private readonly ComboBox role = new ComboBox { Name = "companyRole", DropDownStyle = ComboBoxStyle.DropDownList, Width = 440 };
        private readonly CheckBox explicitLanguage = new CheckBox { Name = "companyLanguageExplicit", Text = T("languageOverride"), AutoSize = true };
        private readonly DataGridView identifiers = new DataGridView { Name = "companyIdentifiers", Dock = DockStyle.Fill, BackgroundColor = Color.White, AutoGenerateColumns = false, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, EditMode = DataGridViewEditMode.EditOnKeystrokeOrF2 };
        private readonly Label templateLabel = Note("", 75);
        private readonly TextBox review = new TextBox { Name = "companyReview", Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BackColor = Color.White };
        private readonly Button back, next, save;
        /// <summary>
        /// Stays hidden until FillReview finds the chosen currency confirmable; SaveDraft acts on
        /// it only when ticked.
        /// </summary>
        private readonly CheckBox confirmCurrency = new CheckBox { Name = "companyConfirmCurrency", AutoSize = true, Dock = DockStyle.Bottom, UseMnemonic = false, Visible = false };
        /// <summary>
        /// Text boxes by field key, filled by Box; it also holds "currency" and "tva", which have
        /// no loop entry of their own.
        /// </summary>
        private readonly Dictionary<string, TextBox> boxes = new Dictionary<string, TextBox>();
        /// <summary>
        /// fresh comes from NewWorkspace; suggest allows automatic currency and tax suggestions
        /// when the country changes.
        /// </summary>
        private readonly bool fresh, suggest;
        /// <summary>
        /// Raised while code sets controls, so change handlers neither write the draft nor mark
        /// values as chosen by the user.
        /// </summary>
        private bool loading;
        /// <summary>
        /// Become true on the first user edit of the currency or tax box, after which country
        /// changes stop overwriting them; no shown code resets them.
        /// </summary>
        private bool currencyExplicit, taxExplicit;
        private readonly List<CompanyCountry> countries;

        internal CompanySetupForm(ImsStore store) {
            ims = store;
            draft = CompanyProfileStore.Clone(CompanyProfileStore.Load(store));
            fresh = store.NewWorkspace(draft.Company, draft.Address);
            // suggest holds for a new workspace, or when there is no saved profile key, the
            // currency is unconfirmed, the docs, moves, items and customers lists are all empty,
            // and the six listed settings are missing or blank.
            suggest = fresh || (!store.Settings.ContainsKey("company.profile.v1") && !CurrencyLedger.Confirmed(store) && store.Docs.Count == 0 && store.Moves.Count == 0 && store.Items.Count == 0 && store.Customers.Count == 0 && new[] { "company", "address", "nif", "nis", "rc", "ai" }.All(k => !store.Settings.TryGetValue(k, out var value) || string.IsNullOrWhiteSpace(value)));
            Name = "companySetup";
            Text = T("title");
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(930, 720);
            MinimumSize = new Size(740, 610);
            Font = new Font("Segoe UI", 10F);
            BackColor = Color.FromArgb(247, 244, 236);
            ForeColor = Color.FromArgb(34, 38, 43);
            MinimizeBox = false;
            // Page indexes 0 to 4 follow this order; Navigation, the Next handler and FillReview
            // treat index 4 as the review page.
            foreach (var name in new[] { "country", "info", "layout", "role", "review" })
                pages.TabPages.Add(new TabPage(T(name)) { BackColor = BackColor, AutoScroll = true, Padding = new Padding(14) });
            Controls.Add(pages);
            var row = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 55, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
            var cancel = new Button { Name = "companySetupCancel", Text = L.T("btnCancel"), Width = 108, Height = 34, DialogResult = DialogResult.Cancel };
            save = new Button { Name = "companySetupSave", Text = T("save"), Width = 220, Height = 34, BackColor = Color.FromArgb(218, 187, 111), FlatStyle = FlatStyle.Flat };
            next = new Button { Name = "companySetupNext", Text = T("next"), Width = 115, Height = 34 };
            back = new Button { Name = "companySetupBack", Text = T("back"), Width = 115, Height = 34 };
            // With RightToLeft flow the first control added sits rightmost, so Cancel is on the
            // far right and Back is furthest left.
            row.Controls.AddRange(new Control[] { cancel, save, next, back });
            Controls.Add(row);
            CancelButton = cancel;

            var first = FlowTable();
            pages.TabPages[0].Controls.Add(first);
            countries = CompanyCountries.All();
            foreach (var item in countries) country.Items.Add(item);
            language.Items.AddRange(L.Names.Cast<object>().ToArray());
            AddRow(first, T("countryLabel"), country); AddRow(first, T("language"), language);
            AddWide(first, explicitLanguage); AddWide(first, Note(T("languageNote"), 90));
            var currency = Box("currency", 3); AddRow(first, T("currency"), currency);
            // Once the ledger has a confirmed currency the box is locked, and FillFields shows the
            // ledger's base currency instead of the draft's.
            currency.ReadOnly = CurrencyLedger.Confirmed(ims);
            AddWide(first, Note(T("locked"), 100));
            AddWide(first, Note(T("presetNote"), 110));

            var second = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3 };
            second.RowStyles.Add(new RowStyle(SizeType.Absolute, 330));
            second.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            second.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
            pages.TabPages[1].Controls.Add(second);
            var basic = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 5, AutoScroll = true };
            basic.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 125));
            basic.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            basic.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 125));
            basic.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            string[] infoFields = { "company", "activity", "address", "phone", "email", "capital", "rib", "bank" };
            for (int i = 0; i < infoFields.Length; i++) {
                string key = infoFields[i];
                // Two fields per grid row, label in column 0 or 2 and box beside it; for example i
                // = 5 ("capital") gives row 2, label column 2, box column 3.
                int r = i / 2, c = i % 2 * 2;
                basic.Controls.Add(new Label { Text = L.T("set_" + key) + (key == "company" || key == "address" ? " *" : ""), Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, c, r);
                // Length limits: address 1000; company, activity, rib and bank 500; phone and
                // email 450; every other key (capital) 240.
                var box = Box(key, key == "address" ? 1000 : key == "company" || key == "activity" || key == "rib" || key == "bank" ? 500 : key == "phone" || key == "email" ? 450 : 240);
                box.Dock = DockStyle.Fill;
                if (key == "address") {
                    box.Multiline = true; box.Height = 65;
                }
                basic.Controls.Add(box, c + 1, r);
            }
            // Row 1 holds the multiline address box, so it gets 80 px instead of 52.
            for (int i = 0; i < 5; i++) basic.RowStyles.Add(new RowStyle(SizeType.Absolute, i == 1 ? 80 : 52));
            var tax = Box("tva", 16);
            // A new workspace starts at "0"; otherwise the stored "tva" setting is used. The
            // TextChanged handler that sets taxExplicit is attached later, so this assignment does
            // not count as a user edit.
            tax.Text = !fresh && ims.Settings.TryGetValue("tva", out var currentTax) ? currentTax : "0";
            // Row 4 holds the tax label and box, plus a note that spans both right-hand columns.
            basic.Controls.Add(new Label { Text = T("tax"), Dock = DockStyle.Fill }, 0, 4); basic.Controls.Add(tax, 1, 4); basic.Controls.Add(Note(T("identifier"), 40), 2, 4); basic.SetColumnSpan(basic.GetControlFromPosition(2, 4), 2);
            second.Controls.Add(basic, 0, 0);
            identifiers.Columns.Add(new DataGridViewTextBoxColumn { Name = "key", Visible = false });
            identifiers.Columns.Add(new DataGridViewTextBoxColumn { Name = "label", HeaderText = T("label"), FillWeight = 29, MaxInputLength = 100 });
            identifiers.Columns.Add(new DataGridViewTextBoxColumn { Name = "value", HeaderText = T("value"), FillWeight = 39, MaxInputLength = 240, ValueType = typeof(string) });
            identifiers.Columns.Add(new DataGridViewCheckBoxColumn { Name = "visible", HeaderText = T("visible"), FillWeight = 18 });
            identifiers.Columns.Add(new DataGridViewCheckBoxColumn { Name = "required", HeaderText = T("required"), FillWeight = 14 });
            // Commits each edit at once, so a ticked checkbox reaches the cell Value without the
            // user leaving the cell.
            identifiers.CurrentCellDirtyStateChanged += (sender, e) => { if (identifiers.IsCurrentCellDirty) identifiers.CommitEdit(DataGridViewDataErrorContexts.Commit); };
            // Swallows grid conversion errors instead of letting the grid raise them.
            identifiers.DataError += (sender, e) => { e.ThrowException = false; };
            second.Controls.Add(identifiers, 0, 1);
            var row2 = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, AutoScroll = true };
            second.Controls.Add(row2, 0, 2);
            var add = Small(row2, "companyIdentifierAdd", T("add"), 125);
            var remove = Small(row2, "companyIdentifierRemove", T("remove"), 110);
            var up = Small(row2, "companyIdentifierUp", "↑", 45);
            var down = Small(row2, "companyIdentifierDown", "↓", 45);
            var presets = Small(row2, "companyIdentifierPresets", T("presets"), 245);
            add.Click += (sender, e) => {
                // At most 32 identifiers, the same cap the presets button keeps.
                if (identifiers.Rows.Count >= 32) return;
                // New rows get a unique "custom_" key of 32 hex digits, a default label, an empty
                // value, visible and not required.
                identifiers.Rows.Add("custom_" + Guid.NewGuid().ToString("N"), T("identifier"), "", true, false);
                identifiers.CurrentCell = identifiers.Rows[identifiers.Rows.Count - 1].Cells[1];
                identifiers.BeginEdit(true);
            };
            remove.Click += (sender, e) => { if (identifiers.CurrentRow != null) identifiers.Rows.Remove(identifiers.CurrentRow); };
            up.Click += (sender, e) => MoveIdentifier(-1);
            down.Click += (sender, e) => MoveIdentifier(1);
            // ReadFields first, because FillIdentifiers rebuilds the grid from the draft and would
            // otherwise drop unsaved grid edits. Preset entries whose key is already present are
            // skipped, and adding stops at 32 rows.
            presets.Click += (sender, e) => { ReadFields(); foreach (var id in CompanyCountries.Identifiers(draft.Country)) if (!draft.Identifiers.Any(x => x.Key == id.Key) && draft.Identifiers.Count < 32) draft.Identifiers.Add(id); FillIdentifiers(); };

            var third = FlowTable();
            pages.TabPages[2].Controls.Add(third);
            AddWide(third, Note(T("sampleNote"), 170));
            var import = new Button { Name = "companyInvoiceImport", Text = T("import"), Width = 360, Height = 40 };
            var edit = new Button { Name = "companyLayout", Text = T("editLayout"), Width = 360, Height = 40 };
            AddWide(third, import); AddWide(third, edit); AddWide(third, templateLabel);
            import.Click += (sender, e) => {
                using (var open = new OpenFileDialog { Title = T("import"), Filter = "Local invoice samples (PDF, Word, Excel, pictures)|*.pdf;*.docx;*.docm;*.dotx;*.dotm;*.png;*.jpg;*.jpeg;*.tif;*.tiff;*.bmp;*.gif;*.xlsx;*.xlsm;*.xls;*.csv;*.tsv;*.txt|All files|*.*", CheckFileExists = true, Multiselect = false })
                    if (open.ShowDialog(this) == DialogResult.OK) EditLayout(open.FileName);
            };
            // An empty path opens the layout editor without a sample file.
            edit.Click += (sender, e) => EditLayout("");

            var fourth = FlowTable();
            pages.TabPages[3].Controls.Add(fourth);
            role.Items.AddRange(new[] { T("buyer"), T("supplier"), T("both") });
            AddRow(fourth, T("role"), role);
            AddWide(fourth, Note(T("roleNote"), 180));
            review.Name = "companyReview";
            review.Dock = DockStyle.Fill;
            review.Multiline = true;
            review.ReadOnly = true;
            review.ScrollBars = ScrollBars.Vertical;
            review.BackColor = Color.White;
            review.Font = Font;
            var reviewPanel = new Panel { Dock = DockStyle.Fill };
            reviewPanel.Controls.Add(review);
            var reviewNote = Note(T("reviewNote"), 100);
            reviewNote.Dock = DockStyle.Top;
            reviewPanel.Controls.Add(reviewNote);
            pages.TabPages[4].Controls.Add(reviewPanel);
            reviewPanel.Controls.Add(confirmCurrency);
            // Any change to the currency text unticks the confirmation, so a confirmation never
            // carries over to a different code.
            currency.TextChanged += (sender, e) => confirmCurrency.Checked = false;
            country.SelectedIndexChanged += (sender, e) => {
                // Skips the change FillFields makes while loading the draft's country.
                if (loading) return;
                var chosen = SelectedCountry();
                // Reads every field except the country, so the draft keeps its old code until
                // ChangeCountry receives the new one.
                ReadFields(false);
                CompanyProfileStore.ChangeCountry(draft, chosen);
                FillIdentifiers();
                // If the suggested code is not in L.Codes the index is -1 and nothing is selected;
                // ReadFields then falls back to the first code.
                if (!draft.LanguageExplicit) { loading = true; language.SelectedIndex = Array.IndexOf(L.Codes, CompanyCountries.SuggestedLanguage(chosen)); loading = false; }
                if (suggest && !currency.ReadOnly && !currencyExplicit) { loading = true; currency.Text = CompanyCountries.SuggestedCurrency(chosen); loading = false; }
                // Each automatic value is set under loading so it does not mark the field as
                // user-chosen; "DZ" suggests 19, and any other country suggests 0.
                if (suggest && !taxExplicit) { loading = true; tax.Text = chosen == "DZ" ? "19" : "0"; loading = false; }
            };
            // SelectionChangeCommitted fires only when the user picks an entry, so code that sets
            // SelectedIndex does not tick the override.
            language.SelectionChangeCommitted += (sender, e) => explicitLanguage.Checked = true;
            explicitLanguage.CheckedChanged += (sender, e) => { if (!loading) draft.LanguageExplicit = explicitLanguage.Checked; };
            currency.TextChanged += (sender, e) => { if (!loading) currencyExplicit = true; };
            tax.TextChanged += (sender, e) => { if (!loading) taxExplicit = true; };
            // The review text is rebuilt each time the last page is shown, so it reflects edits
            // made on the other pages.
            pages.SelectedIndexChanged += (sender, e) => { if (pages.SelectedIndex == 4) FillReview(); Navigation(); };
            back.Click += (sender, e) => { if (pages.SelectedIndex > 0) pages.SelectedIndex--; };
            next.Click += (sender, e) => { if (pages.SelectedIndex < 4) pages.SelectedIndex++; };
            save.Click += (sender, e) => SaveDraft();
            FillFields();
            Navigation();
        }
        /// <summary>
        /// Registers the box under its key; a second call with the same key would replace the
        /// earlier entry.
        /// </summary>
        private TextBox Box(string key, int max) {
            var box = new TextBox { Name = "company_" + key, MaxLength = max, Width = 440, Margin = new Padding(3, 8, 3, 8) };
            boxes[key] = box;
            return box;
        }
        /// <summary>
        /// Two columns, a 190 px label column and a value column taking the rest; AddRow and
        /// AddWide append auto-sized rows.
        /// </summary>
        static TableLayoutPanel FlowTable() {
            var t = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, Padding = new Padding(10) };
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190));
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            return t;
        }
        static void AddRow(TableLayoutPanel table, string label, Control value) {
            // The post-increment returns the old count, which is the index of the row being added.
            int row = table.RowCount++;
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            table.Controls.Add(new Label { Text = label, AutoSize = true, Margin = new Padding(3, 12, 3, 12) }, 0, row);
            table.Controls.Add(value, 1, row);
        }
        static void AddWide(TableLayoutPanel table, Control value) {
            int row = table.RowCount++;
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            table.Controls.Add(value, 0, row);
            table.SetColumnSpan(value, 2);
        }
        static Label Note(string value, int height) {
            // MaximumSize caps the width at 810 with no height limit, so long notes wrap.
            return new Label { Text = value, Width = 800, Height = height, ForeColor = Color.FromArgb(75, 77, 80), Padding = new Padding(0, 12, 0, 4), MaximumSize = new Size(810, 0), AutoSize = true, Margin = new Padding(3, 5, 3, 10) };
        }
        static Button Small(Control owner, string name, string label, int width) {
            var button = new Button { Name = name, Text = label, Width = width, Height = 32 }; owner.Controls.Add(button); return button;
        }
        /// <summary>
        /// Returns "" when no country is selected.
        /// </summary>
        string SelectedCountry() { var c = country.SelectedItem as CompanyCountry; return c == null ? "" : c.Code; }
        /// <summary>
        /// The finally block clears loading even if a step throws, so later user edits are still
        /// tracked.
        /// </summary>
        void FillFields() {
            loading = true;
            try {
                var selectedCountry = countries.FirstOrDefault(x => x.Code == draft.Country);
                country.SelectedItem = selectedCountry;
                language.SelectedIndex = Array.IndexOf<string>(L.Codes, draft.Language);
                // An unknown language code falls back to the first entry, and an unknown role
                // falls back to index 2, "both".
                if (language.SelectedIndex < 0) language.SelectedIndex = 0;
                explicitLanguage.Checked = draft.LanguageExplicit;
                role.SelectedIndex = Array.IndexOf(new[] { "buyer", "supplier", "both" }, draft.Role);
                if (role.SelectedIndex < 0) role.SelectedIndex = 2;
                boxes["company"].Text = draft.Company;
                boxes["activity"].Text = draft.Activity;
                boxes["address"].Text = draft.Address;
                boxes["phone"].Text = draft.Phone;
                boxes["email"].Text = draft.Email;
                boxes["capital"].Text = draft.Capital;
                boxes["rib"].Text = draft.Rib;
                boxes["bank"].Text = draft.Bank;
                boxes["currency"].Text = (CurrencyLedger.Confirmed(ims) ? CurrencyLedger.BaseCurrency(ims) : draft.Currency);
                FillIdentifiers();
                // Shows "id · vN" with the version in invariant culture, or the no-template text
                // when TemplateId is empty.
                templateLabel.Text = draft.TemplateId == "" ? T("noTemplate") : draft.TemplateId + " · v" + draft.TemplateVersion.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            finally { loading = false; }
        }
        void FillIdentifiers() {
            // Restores the previous flag instead of clearing it, because FillFields calls this
            // while loading is already true.
            var oldLoading = loading; loading = true;
            identifiers.Rows.Clear();
            foreach (var item in draft.Identifiers) identifiers.Rows.Add(item.Key, item.Label, item.Value, item.Visible, item.Required);
            loading = oldLoading;
        }
        void ReadFields() { ReadFields(true); }
        void ReadFields(bool readCountry) {
            // Commits an in-progress cell edit so the last typed value is included.
            identifiers.EndEdit();
            if (readCountry) draft.Country = SelectedCountry();
            // Math.Max guards against index -1 when no language or role is selected.
            draft.Language = L.Codes[Math.Max(0, language.SelectedIndex)];
            draft.LanguageExplicit = explicitLanguage.Checked;
            draft.Role = new[] { "buyer", "supplier", "both" }[Math.Max(0, role.SelectedIndex)];
            draft.Company = boxes["company"].Text.Trim();
            draft.Activity = boxes["activity"].Text.Trim();
            draft.Address = boxes["address"].Text.Trim();
            draft.Phone = boxes["phone"].Text.Trim();
            draft.Email = boxes["email"].Text.Trim();
            draft.Capital = boxes["capital"].Text.Trim();
            draft.Rib = boxes["rib"].Text.Trim();
            draft.Bank = boxes["bank"].Text.Trim();
            // The currency is stored through CurrencyLedger.Code instead of the raw box text; the
            // tax box is not copied into the draft and is passed to SaveWithTax separately.
            draft.Currency = CurrencyLedger.Code(boxes["currency"].Text);
            // Identifiers are rebuilt in grid order. Convert.ToString of a null cell gives "", and
            // Convert.ToBoolean of null gives false.
            draft.Identifiers = identifiers.Rows.Cast<DataGridViewRow>().Select(row => new CompanyIdentifier {
                Key = Convert.ToString(row.Cells[0].Value), Label = Convert.ToString(row.Cells[1].Value), Value = Convert.ToString(row.Cells[2].Value), Visible = Convert.ToBoolean(row.Cells[3].Value), Required = Convert.ToBoolean(row.Cells[4].Value)
            }).ToList();
        }
        /// <summary>
        /// Moves the current row by delta by copying its cell values, removing it and inserting
        /// them at the target; for example row 2 with delta -1 lands at index 1. Moves past either
        /// end are ignored.
        /// </summary>
        void MoveIdentifier(int delta) {
            identifiers.EndEdit();
            var row = identifiers.CurrentRow;
            if (row == null || row.Index + delta < 0 || row.Index + delta >= identifiers.Rows.Count) return;
            int target = row.Index + delta;
            var values = row.Cells.Cast<DataGridViewCell>().Select(c => c.Value).ToArray();
            identifiers.Rows.Remove(row); identifiers.Rows.Insert(target, values);
            identifiers.CurrentCell = identifiers.Rows[target].Cells[1];
        }
        void EditLayout(string path) {
            // Unsaved control values are read first so the editor sees them. If Edit throws, draft
            // keeps its earlier value and a warning is shown.
            try { ReadFields(); draft = CompanyTemplateUi.Edit(this, ims, CompanyProfileStore.Clone(draft), path); FillFields(); }
            catch (Exception e) { MessageBox.Show(this, e.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }
        /// <summary>
        /// Returns false once setup is completed, without manage rights, or unless the code is
        /// three capital letters. Returning to the current base currency is allowed. A different
        /// code also needs empty docs, moves, items and customers, and a payments.tsv that is
        /// absent or holds only the exact header and blank lines.
        /// </summary>
        bool CanConfirmSetupCurrency(string selected) {
            var code = CurrencyLedger.Code(selected);
            if (draft.Completed || !CurrencyConfirmation.CanManage(ims) || !System.Text.RegularExpressions.Regex.IsMatch(code, "^[A-Z]{3}$")) return false;
            if (code == CurrencyLedger.BaseCurrency(ims)) return true;
            if (ims.Docs.Count != 0 || ims.Moves.Count != 0 || ims.Items.Count != 0 || ims.Customers.Count != 0) return false;
            // For example, "EUR" against an existing base "DZD" passes with a header-only payments
            // file but fails as soon as one payment line exists; a different header also fails.
            try { using (var payments = System.IO.File.OpenText(System.IO.Path.Combine(ims.Folder, "payments.tsv"))) { if (payments.ReadLine() != "seq\ttime\tuser\tkind\tdate\tcustomer_id\tmode\tamount\tref\tbank\texpected\talloc\tlink\tby\tnote\tend") return false; for (string line; (line = payments.ReadLine()) != null; ) if (!string.IsNullOrWhiteSpace(line)) return false; } return true; }
            catch (System.IO.FileNotFoundException) { return true; }
            catch (System.IO.IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }
        void FillReview() {
            // Reads the controls first so the summary, and the confirmation check below, use
            // current values.
            ReadFields();
            // The tax line comes from the box, because ReadFields does not store the tax in the
            // draft.
            var rows = new List<string> { T("countryLabel") + ": " + (country.SelectedItem == null ? "" : country.SelectedItem.ToString()), T("language") + ": " + L.Names[Math.Max(0, language.SelectedIndex)], T("role") + ": " + role.Text, "", draft.Company, draft.Activity, draft.Address, draft.Phone, draft.Email, "", T("currency") + ": " + draft.Currency, T("tax") + ": " + boxes["tva"].Text, L.T("set_capital") + ": " + draft.Capital, L.T("set_rib") + ": " + draft.Rib, L.T("set_bank") + ": " + draft.Bank, "" };
            foreach (var item in draft.Identifiers) rows.Add(item.Label + ": " + item.Value + "   [" + (item.Visible ? T("visible") : "—") + (item.Required ? "; " + T("required") : "") + "]");
            rows.Add(""); rows.Add(templateLabel.Text); review.Text = string.Join(Environment.NewLine, rows.ToArray());
            confirmCurrency.Visible = CanConfirmSetupCurrency(draft.Currency);
            // Hiding the checkbox also unticks it, so SaveDraft cannot act on a confirmation the
            // user could not see.
            if (!confirmCurrency.Visible) confirmCurrency.Checked = false;
            // Limits the checkbox width to the page width minus 55, but at least 260, so the
            // acknowledgement text wraps.
            confirmCurrency.MaximumSize = new Size(Math.Max(260, pages.ClientSize.Width - 55), 0);
            confirmCurrency.Text = CurrencyConfirmation.Acknowledgement(draft.Currency);
        }
        void Navigation() {
            back.Enabled = pages.SelectedIndex > 0; next.Visible = pages.SelectedIndex < 4; save.Visible = pages.SelectedIndex == 4;
            // Enter presses Next on pages 0 to 3 and Save on the review page.
            AcceptButton = pages.SelectedIndex == 4 ? (IButtonControl)save : next;
        }
        void SaveDraft() {
            try {
                ReadFields();
                var wantsCurrencyConfirmation = confirmCurrency.Checked;
                // Checks again at save time, since stores or files may have changed after the
                // review page was filled.
                if (wantsCurrencyConfirmation && !CanConfirmSetupCurrency(draft.Currency)) throw new InvalidOperationException(CurrencyText.T("moneyErrStockBase"));
                CompanyProfileStore.SaveWithTax(ims, draft, boxes["tva"].Text.Trim());
                if (wantsCurrencyConfirmation) {
                    // The profile is already saved here, so a failed confirmation only raises a
                    // warning and the dialog still closes with OK.
                    try { ims.ConfirmCurrencyBaseline(draft.Currency, true); }
                    catch (Exception exception) { Quiet.Box(this, L.T("validated") + Environment.NewLine + exception.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); }
                }
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception e) { Quiet.Box(this, e.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }
    }
}
