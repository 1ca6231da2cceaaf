/*
 * Keeps per-country company identifier fields in a size-limited JSON document and gives a modal
 * grid for editing one country's fields. Every read goes through one parser that checks version,
 * lengths, key format and per-country and total counts, and every write is parsed again before it
 * is returned. Version 1 documents and four separate legacy values are turned into version 2
 * entries under "DZ" before any read for display or save. The dialog builds its grid from the
 * migrated fields and follows permission change events while it is open. On save it returns the
 * new JSON through an out parameter.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace ValroLor
{
    public static class PartyRegistration
    {
        /// <summary>
        /// One parsed field together with the country it belongs to. An empty Country is allowed
        /// and is kept apart from real codes.
        /// </summary>
        private sealed class Entry { public string Country = ""; public CompanyIdentifier Id; }
        /// <summary>
        /// Rejects null, values longer than maximum, and any control character other than CR and
        /// LF, so a tab is refused while a line break is kept.
        /// </summary>
        private static void Bound(string value, int maximum)
        {
            if (value == null || value.Length > maximum || value.Any(c => char.IsControl(c) && c != '\r' && c != '\n'))
                throw new InvalidDataException("Registration field is invalid or too long.");
        }
        /// <summary>
        /// Empty passes; otherwise exactly two uppercase ASCII letters, so "dz" and "DZA" fail. A
        /// null is matched as "" but is not equal to "", so it also throws.
        /// </summary>
        private static void Country(string value)
        {
            if (value != "" && !Regex.IsMatch(value ?? "", "^[A-Z]{2}$")) throw new InvalidDataException("Use a two-letter country code.");
        }
        /// <summary>
        /// Gives callers their own objects, so changes to returned fields do not reach the parsed
        /// entries.
        /// </summary>
        private static CompanyIdentifier Copy(CompanyIdentifier id)
        {
            return new CompanyIdentifier { Key = id.Key, Label = id.Label, Value = id.Value, Visible = id.Visible, Required = id.Required };
        }
        /// <summary>
        /// A missing key gives fallback, but a key that is present with a non-boolean value, such
        /// as "true" as a string, throws instead of being coerced.
        /// </summary>
        private static bool Flag(Dictionary<string, object> data, string key, bool fallback)
        {
            object value;
            if (!data.TryGetValue(key, out value)) return fallback;
            if (!(value is bool)) throw new InvalidDataException("Invalid registration flag.");
            return (bool)value;
        }
        /// <summary>
        /// Parses and checks a whole document. A null or empty json gives an empty list. Version 1
        /// fields have no country of their own and all take sourceCountry. Version 2 fields take
        /// their own "country" value.
        /// </summary>
        private static List<Entry> Read(string json, string sourceCountry)
        {
            Country(sourceCountry);
            List<Entry> entries = new List<Entry>();
            if (string.IsNullOrEmpty(json)) return entries;
            // The limit is counted in UTF-8 bytes, not characters, so non-Latin text reaches it
            // sooner.
            if (System.Text.Encoding.UTF8.GetByteCount(json) > 64 * 1024) throw new InvalidDataException("Registration exceeds 64 KB.");
            Dictionary<string, object> root = SupplierDeskJson.Decode(json);
            string version = SupplierDeskJson.Text(root, "version");
            if (version != "1" && version != "2") throw new InvalidDataException("Unsupported registration version.");
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, int> counts = new Dictionary<string, int>();
            foreach (object raw in SupplierDeskJson.Arr(root, "fields"))
            {
                var parsed = raw as Dictionary<string, object>;
                if (parsed == null) throw new InvalidDataException("Invalid registration field.");
                string country = version == "1" ? sourceCountry : SupplierDeskJson.Text(parsed, "country");
                Country(country);
                var id = new CompanyIdentifier {
                    Key = SupplierDeskJson.Text(parsed, "key"),
                    Label = SupplierDeskJson.Text(parsed, "label"),
                    Value = SupplierDeskJson.Text(parsed, "value"),
                    Visible = Flag(parsed, "visible", true),
                    Required = Flag(parsed, "required", false)
                };
                Bound(id.Key, 64); Bound(id.Label, 100); Bound(id.Value, 240);
                // Keys must be distinct per country, ignoring case. "DZ/nif" and "DZ/NIF" collide,
                // while "DZ/nif" and "FR/nif" do not. A blank label is refused here, even when the
                // field has a value.
                if (!Regex.IsMatch(id.Key, "^[A-Za-z0-9_.-]{1,64}$") || !names.Add(country + "/" + id.Key) || string.IsNullOrWhiteSpace(id.Label))
                    throw new InvalidDataException("Registration fields need distinct names.");
                int count; counts.TryGetValue(country, out count);
                // Checked before adding. The 33rd field of one country, or the 257th field
                // overall, throws.
                if (count >= 32 || entries.Count >= 256) throw new InvalidDataException("Use at most 32 fields per country and 256 archived fields.");
                counts[country] = count + 1;
                entries.Add(new Entry { Country = country, Id = id });
            }
            return entries;
        }
        /// <summary>
        /// Always writes version 2 with every field's country stated.
        /// </summary>
        private static string Write(IEnumerable<Entry> entries)
        {
            string json = SupplierDeskJson.Encode(new Dictionary<string, object> { { "version", 2 }, { "fields", entries.Select(x => (object)new Dictionary<string, object> {
                { "country", x.Country }, { "key", x.Id.Key }, { "label", x.Id.Label }, { "value", x.Id.Value }, { "visible", x.Id.Visible }, { "required", x.Id.Required }
            }).ToList() } });
            // Parsing the output again means any entry that breaks a limit throws here rather than
            // being saved.
            Read(json, "");
            return json;
        }
        public static void Validate(string json) { Read(json, ""); }
        /// <summary>
        /// A version 2 document only needs validation and comes back unchanged, without the legacy
        /// values. Anything else is read as version 1 under country, and the four legacy values are
        /// then added as "DZ" entries.
        /// </summary>
        public static string Migrate(string country, string json, string nif, string nis, string rc, string ai)
        {
            Country(country);
            if (!string.IsNullOrEmpty(json) && SupplierDeskJson.Text(SupplierDeskJson.Decode(json), "version") == "2") { Validate(json); return json; }
            var entries = Read(json, country);
            string[] keys = { "nif", "nis", "rc", "ai" };
            string[] values = { nif ?? "", nis ?? "", rc ?? "", ai ?? "" };
            for (int i = 0; i < keys.Length; i++)
            {
                // A legacy value is skipped when it is empty, or when a DZ entry already has the
                // same key (ignoring case) and exactly the same value.
                if (values[i] == "" || entries.Any(x => x.Country == "DZ" && string.Equals(x.Id.Key, keys[i], StringComparison.OrdinalIgnoreCase) && x.Id.Value == values[i])) continue;
                // Finds a free key. If DZ already has "nif" with a different value, the loop tries
                // "nif.legacy1", then "nif.legacy2", and so on.
                string key = keys[i]; for (int k = 1; entries.Any(x => x.Country == "DZ" && string.Equals(x.Id.Key, key, StringComparison.OrdinalIgnoreCase)); k++) key = keys[i] + ".legacy" + k;
                // Visible and Required are not set here, so they keep whatever defaults
                // CompanyIdentifier gives them.
                entries.Add(new Entry { Country = "DZ", Id = new CompanyIdentifier { Key = key, Label = keys[i] == "ai" ? "AI — Article d’imposition" : keys[i].ToUpperInvariant(), Value = values[i] } });
            }
            // A document with no entries at all becomes the empty string, not an empty version 2
            // object.
            return entries.Count == 0 ? "" : Write(entries);
        }
        /// <summary>
        /// Returns the stored fields of one country, then fills in suggested identifiers the
        /// country does not have yet (matched by key, ignoring case). Suggestions are added only
        /// while the list holds fewer than 32 fields, and each comes with an empty value and
        /// Required false.
        /// </summary>
        public static List<CompanyIdentifier> Fields(string country, string json, string nif, string nis, string rc, string ai)
        {
            var fields = Read(Migrate(country, json, nif, nis, rc, ai), country).Where(x => x.Country == country).Select(x => Copy(x.Id)).ToList();
            foreach (var suggestion in CompanyCountries.Identifiers(country)) if (fields.Count < 32 && !fields.Any(x => string.Equals(x.Key, suggestion.Key, StringComparison.OrdinalIgnoreCase)))
                fields.Add(new CompanyIdentifier { Key = suggestion.Key, Label = suggestion.Label, Value = "", Visible = suggestion.Visible, Required = false });
            return fields;
        }
        /// <summary>
        /// Replaces all of one country's fields with the given ones and keeps every other country's
        /// entries as they are.
        /// </summary>
        public static string Save(string country, string json, IEnumerable<CompanyIdentifier> fields, string nif, string nis, string rc, string ai)
        {
            Country(country);
            // The stored json is migrated first, so legacy values of other countries survive the
            // save.
            var entries = Read(Migrate(country, json, nif, nis, rc, ai), country).Where(x => x.Country != country).ToList();
            foreach (var source in fields ?? new CompanyIdentifier[0])
            {
                var field = Copy(source);
                // Rows with both label and value blank are dropped. A row with a value but no
                // label reaches Write and makes it throw.
                if (string.IsNullOrWhiteSpace(field.Label) && string.IsNullOrWhiteSpace(field.Value)) continue;
                // Gives each keyless field a key of "custom_" plus 32 hex digits, which fits the
                // 64-character key pattern.
                if (string.IsNullOrWhiteSpace(field.Key)) field.Key = "custom_" + Guid.NewGuid().ToString("N");
                entries.Add(new Entry { Country = country, Id = field });
            }
            return entries.Count == 0 ? "" : Write(entries);
        }
        public static List<CompanyIdentifier> All(string json) { return Read(json, "").Select(x => Copy(x.Id)).ToList(); }
        /// <summary>
        /// Reads with no source country, so version 1 fields take the empty country and stay in the
        /// result for any two-letter code.
        /// </summary>
        public static string WithoutCountry(string country, string json)
        {
            Country(country);
            var entries = Read(json, "").Where(x => x.Country != country).ToList();
            return entries.Count == 0 ? "" : Write(entries);
        }
    }

    public static class PartyRegistrationUi
    {
        /// <summary>
        /// The five strings are passed in the order English, French, Spanish, German, Chinese.
        /// </summary>
        private static string Text(string en, string fr, string es, string de, string zh)
        {
            return AdditionalUiLanguages.Select(new[] { en, fr, es, de, zh }, L.Cur);
        }
        public static string Title { get { return Text("Customer Registration", "Immatriculation du client", "Registro del cliente", "Kundenregistrierung", "客户登记"); } }
        public static string CountryLabel { get { return Text("Country", "Pays", "País", "Land", "国家"); } }
        public static string SupplierTitle { get { return Text("Supplier Registration", "Immatriculation du fournisseur", "Registro del proveedor", "Lieferantenregistrierung", "供应商登记"); } }
        /// <summary>
        /// Column order is fixed because Read takes cells by index: 0 is the hidden key, 1 the
        /// label, 2 the value.
        /// </summary>
        public static DataGridView BuildGrid(string name, IEnumerable<CompanyIdentifier> fields, bool writable)
        {
            DataGridView grid = new DataGridView { Name = name, Dock = DockStyle.Fill, BackgroundColor = Color.White, AutoGenerateColumns = false,
                AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false, MultiSelect = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, ReadOnly = !writable };
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "key", Visible = false });
            // The input limits of these columns are the same as the label and value limits checked
            // by Bound.
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "label", HeaderText = Text("Identifier", "Identifiant", "Identificador", "Kennung", "登记项目"), MaxInputLength = 100, FillWeight = 42 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "value", HeaderText = Text("Value", "Valeur", "Valor", "Wert", "内容"), MaxInputLength = 240, FillWeight = 58 });
            // The row Tag keeps the source field, so Read can carry over its Visible and Required
            // flags, which the grid does not show.
            foreach (var field in fields ?? new CompanyIdentifier[0]) { int row = grid.Rows.Add(field.Key, field.Label, field.Value); grid.Rows[row].Tag = field; }
            // Cell data errors are suppressed instead of being raised as exceptions.
            grid.DataError += (sender, e) => { e.ThrowException = false; };
            return grid;
        }
        /// <summary>
        /// Ends any open cell edit first, so text still being typed is included. Empty cells become
        /// "" through Convert.ToString, so Trim never sees null.
        /// </summary>
        public static List<CompanyIdentifier> Read(DataGridView grid)
        {
            grid.EndEdit();
            return grid.Rows.Cast<DataGridViewRow>().Where(row => !row.IsNewRow).Select(row =>
            {
                var original = row.Tag as CompanyIdentifier;
                return new CompanyIdentifier { Key = Convert.ToString(row.Cells[0].Value), Label = Convert.ToString(row.Cells[1].Value).Trim(), Value = Convert.ToString(row.Cells[2].Value).Trim(),
                    Visible = original == null || original.Visible, Required = original != null && original.Required };
            }).ToList();
        }
        public static FlowLayoutPanel BuildActions(DataGridView grid)
        {
            var panel = new FlowLayoutPanel { Name = grid.Name + "Actions", Dock = DockStyle.Bottom, Height = 40, Padding = new Padding(5), WrapContents = false };
            var add = new Button { Name = "registrationAdd", Text = Text("Add field", "Ajouter un champ", "Añadir campo", "Feld hinzufügen", "添加字段"), AutoSize = true, Enabled = !grid.ReadOnly };
            var remove = new Button { Name = "registrationRemove", Text = Text("Remove", "Supprimer", "Eliminar", "Entfernen", "删除"), AutoSize = true, Enabled = !grid.ReadOnly };
            // Adding stops at 32 rows, the per-country limit. A new row gets its own custom key
            // and opens its label cell for editing.
            add.Click += (_, __) => { if (!grid.ReadOnly && grid.Rows.Count < 32) { var row = grid.Rows[grid.Rows.Add("custom_" + Guid.NewGuid().ToString("N"), "", "")]; grid.CurrentCell = row.Cells[1]; grid.BeginEdit(true); } };
            remove.Click += (_, __) => { if (!grid.ReadOnly && grid.CurrentRow != null) grid.Rows.Remove(grid.CurrentRow); };
            panel.Controls.Add(add); panel.Controls.Add(remove); return panel;
        }
        /// <summary>
        /// Same as the overload below, using Title as the dialog caption.
        /// </summary>
        public static bool Edit(IWin32Window owner, string country, string json, string nif, string nis, string rc, string ai, Func<bool> canRead, Func<bool> canWrite, Action guard, out string updatedJson)
        {
            return Edit(owner, country, json, nif, nis, rc, ai, canRead, canWrite, guard, Title, out updatedJson);
        }
        /// <summary>
        /// Returns true only after a successful save, with the new JSON in updatedJson. On cancel
        /// it returns false and updatedJson stays the json that was passed in. A null canWrite
        /// gives a read-only dialog, while a null canRead throws before the dialog is shown.
        /// </summary>
        public static bool Edit(IWin32Window owner, string country, string json, string nif, string nis, string rc, string ai, Func<bool> canRead, Func<bool> canWrite, Action guard, string title, out string updatedJson)
        {
            updatedJson = json;
            if (canRead == null || !canRead()) throw new UnauthorizedAccessException(L.T("readOnly"));
            string result = json;
            using (Form dialog = new Form { Name = "partyRegistrationDialog", Text = title, ClientSize = new Size(670, 420), MinimumSize = new Size(520, 330),
                StartPosition = FormStartPosition.CenterParent, Font = new Font("Segoe UI", 10f), BackColor = Color.FromArgb(247, 244, 236), MinimizeBox = false, MaximizeBox = false })
            {
                DataGridView grid = BuildGrid("partyRegistrationFields", PartyRegistration.Fields(country, json, nif, nis, rc, ai), canWrite != null && canWrite());
                var fieldActions = BuildActions(grid);
                var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 48, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(6) };
                Button cancel = new Button { Name = "registrationCancel", Text = L.T("btnCancel"), DialogResult = DialogResult.Cancel, Width = 110, Height = 30 };
                Button save = new Button { Name = "registrationSave", Text = L.T("btnSave"), Width = 110, Height = 30 };
                Label error = TextAccessController.Content(new Label { Name = "registrationError", Dock = DockStyle.Bottom, Height = 38, ForeColor = Color.Firebrick,
                    Padding = new Padding(8, 2, 8, 2) });
                buttons.Controls.Add(cancel); buttons.Controls.Add(save); dialog.Controls.Add(grid); dialog.Controls.Add(fieldActions); dialog.Controls.Add(error); dialog.Controls.Add(buttons);
                dialog.CancelButton = cancel;
                // Runs on the UI thread. If read access is gone it clears the grid and closes with
                // Cancel. Otherwise it sets grid editing and both action panels to match the
                // current write access.
                Action refresh = () => {
                    if (!canRead()) { grid.Rows.Clear(); dialog.DialogResult = DialogResult.Cancel; if (dialog.Visible) dialog.Close(); return; }
                    bool writable = canWrite != null && canWrite();
                    grid.ReadOnly = !writable;
                    save.Enabled = writable;
                    foreach (Control control in fieldActions.Controls) control.Enabled = writable;
                };
                // Access events are sent to the dialog's thread with BeginInvoke and skipped once
                // the handle is missing or disposed. The caught exception covers a handle that
                // goes away between the check and the call.
                EventHandler changed = (_, __) => { if (!dialog.IsDisposed && !dialog.Disposing && dialog.IsHandleCreated) { try { dialog.BeginInvoke(refresh); } catch (InvalidOperationException) { } } };
                PlanAccess.Changed += changed;
                EmployeeAccess.Changed += changed;
                // Handlers are removed both when the form closes and in the finally below, so they
                // are also removed when ShowDialog throws. Removing a handler a second time does
                // nothing.
                dialog.FormClosed += (_, __) => { PlanAccess.Changed -= changed; EmployeeAccess.Changed -= changed; };
                // Permissions are checked again at click time because they may have changed since
                // the last refresh.
                save.Click += (_, __) => { try { if (!canRead() || canWrite == null || !canWrite()) throw new UnauthorizedAccessException(L.T("readOnly"));
                    if (guard != null) guard();
                    // guard runs first and can throw to stop the save. Save always merges into the
                    // json the dialog was opened with.
                    result = PartyRegistration.Save(country, json, Read(grid), nif, nis, rc, ai); dialog.DialogResult = DialogResult.OK; dialog.Close(); }
                    catch (Exception ex) { error.Text = ex.Message; refresh(); } };
                try { refresh(); if (dialog.ShowDialog(owner) != DialogResult.OK) return false; }
                finally { PlanAccess.Changed -= changed; EmployeeAccess.Changed -= changed; }
            }
            updatedJson = result;
            return true;
        }
    }

    /// <summary>
    /// A plain row holder: cell texts plus shading and bold flags.
    /// </summary>
    public class PdfTableRow { public string[] Cells; public bool Shade; public bool Bold; }
}
