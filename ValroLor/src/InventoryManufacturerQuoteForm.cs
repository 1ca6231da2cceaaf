/*
 * Builds a warehouse quotation from selected inventory items and lets the user attach alternative
 * manufacturer offers to each requested line. The constructor turns each distinct, found item id
 * into a line of an in-memory quote dictionary, shows those lines in the requested grid, and shows
 * the current line's offers in the options grid. Edits move from grid to dictionary through
 * StoreActive and CaptureQuote, and from dictionary to grid through FillRequested and ShowActive;
 * the filling and computing flags silence the change handlers while code itself writes cells.
 * Totals are rebuilt through Figures after every figure edit. The same dictionary is exported
 * through ExportCopy, saved and reopened as a draft through LoadDraft and Adopt, or passed to the
 * createQuotation callback, and a true result from that callback closes the form with
 * DialogResult.OK.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml.Linq;

namespace ValroLor
{
    /// <summary>
    /// The form sets DialogResult to OK only after the hand-over callback accepts the lines; the
    /// close button carries Cancel and is also the form's CancelButton.
    /// </summary>
    internal sealed class InventoryManufacturerQuoteForm : Form
    {
        /// <summary>
        /// Gold fills the create button, Fixed shades read-only columns and locked mirrored offer
        /// cells, Over marks a quantity above stock, and Wrong marks a quantity or price that
        /// cannot be read.
        /// </summary>
        private static readonly Color Gold = Color.FromArgb(239, 183, 0);
        private static readonly Color Fixed = Color.FromArgb(243, 243, 240);
        private static readonly Color Grey = Color.FromArgb(90, 90, 90);
        private static readonly Color Over = Color.FromArgb(255, 214, 153);
        private static readonly Color Wrong = Color.FromArgb(255, 205, 205);
        /// <summary>
        /// The order must match the options grid columns added in the constructor, because
        /// ShowActive adds each row's values by position in this order while StoreActive reads them
        /// back by column name.
        /// </summary>
        private static readonly string[] OfferFields = { "manufacturer", "offeredReference", "description", "unit", "quantity", "unitPrice", "availability", "leadTime", "remarks" };
        /// <summary>
        /// The comparison ignores case, and SameUnit also strips a trailing dot, so "PCS." and
        /// "Stück" count as the same unit.
        /// </summary>
        private static readonly HashSet<string> Pieces = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "piece", "pieces", "pc", "pcs", "pce", "pièce", "pièces", "pieza", "piezas", "stück", "stk", "件" };
        /// <summary>
        /// These columns keep their content width at every fitting tier in FitColumns, so figures
        /// are never cut while headings shrink.
        /// </summary>
        private static readonly string[] FigureColumns = { "stock", "quantity", "unitPrice", "lineTotal" };
        /// <summary>
        /// At tier 0 only these two columns are sized to their longest heading word; every other
        /// column also gets room for its content.
        /// </summary>
        private static readonly string[] FillColumns = { "description", "remarks" };
        /// <summary>
        /// For an offer that stands for the line's own item, ShowOwn copies these cells from the
        /// requested row and locks them.
        /// </summary>
        private static readonly string[] Mirrored = { "unit", "quantity", "unitPrice" };
        /// <summary>
        /// Returns the catalogue session for the picker; a null session makes AddChoices stop as a
        /// cancellation.
        /// </summary>
        private readonly Func<Form, ManufacturerCandidateSession> catalogue;
        /// <summary>
        /// Receives the trimmed customer name and the validated lines; returning false keeps the
        /// form open with its quote intact.
        /// </summary>
        private readonly Func<string, List<InventoryQuoteLine>, bool> handOver;
        private readonly ImsStore ims;
        private readonly string warehouse;
        /// <summary>
        /// An extra check run by Guard after the export guard; either one may throw to block the
        /// form.
        /// </summary>
        private readonly Action require;
        private readonly DataGridView requested = ManufacturerPickerForm.Grid("warehouse-requested-items");
        private readonly DataGridView options = ManufacturerPickerForm.Grid("warehouse-manufacturer-options");
        private readonly TextBox source = new TextBox { Name = "quote-source", Dock = DockStyle.Fill, ReadOnly = true, Multiline = true, ScrollBars = ScrollBars.Both, WordWrap = false, Visible = false };
        private readonly Label status = TextAccessController.Content(new Label { Name = "quote-status", AutoSize = true, Dock = DockStyle.Fill, UseMnemonic = false, Margin = new Padding(0, 6, 0, 4) });
        /// <summary>
        /// Ticks every 500 milliseconds to call RefreshAccess; it starts when the form is first
        /// shown and stops when it closes.
        /// </summary>
        private readonly Timer timer = new Timer { Interval = 500 };
        private readonly ComboBox customer = new ComboBox { Name = "quote-customer", DropDownStyle = ComboBoxStyle.DropDown, MaxLength = 200, Margin = new Padding(0, 0, 0, 2) };
        private readonly Label scope = new Label { Name = "quote-scope", AutoSize = true, UseMnemonic = false, Margin = new Padding(0, 0, 0, 4) };
        private readonly Label optionsCaption = new Label { Name = "quote-options-caption", AutoSize = true, Dock = DockStyle.Fill, UseMnemonic = false, Margin = new Padding(0, 8, 0, 3) };
        private readonly Label noOptions = new Label { Name = "quote-no-options", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Grey, BackColor = Color.White, BorderStyle = BorderStyle.FixedSingle, UseMnemonic = false };
        private readonly Label subtotalKey = new Label();
        private readonly Label taxKey = new Label();
        private readonly Label totalKey = new Label();
        private readonly Label stampKey = new Label();
        private readonly Label netKey = new Label();
        private readonly Label subtotalValue = TextAccessController.Content(new Label { Name = "quote-subtotal" });
        private readonly Label taxValue = TextAccessController.Content(new Label { Name = "quote-tax" });
        private readonly Label totalValue = TextAccessController.Content(new Label { Name = "quote-total" });
        private readonly Label stampValue = TextAccessController.Content(new Label { Name = "quote-stamp" });
        private readonly Label netValue = TextAccessController.Content(new Label { Name = "quote-net" });
        private readonly Label notAdded = new Label { Name = "quote-options-not-added", AutoSize = true, ForeColor = Grey, UseMnemonic = false, Margin = new Padding(8, 7, 0, 0), Visible = false };
        private readonly Button create = new Button { Name = "quote-create", UseMnemonic = false, UseVisualStyleBackColor = false, BackColor = Gold, Margin = new Padding(0, 10, 0, 3) };
        private readonly Button otherBrands = new Button { Name = "quote-other-brands", AutoSize = true, UseMnemonic = false };
        private readonly Button addOption = new Button { Name = "quote-add-option", AutoSize = true, UseMnemonic = false };
        private readonly Button removeItem = new Button { Name = "quote-remove-item", AutoSize = true, UseMnemonic = false };
        private readonly Button removeOption = new Button { Name = "quote-remove-option", AutoSize = true, UseMnemonic = false };
        private readonly Button showSource = new Button { Name = "quote-show-source", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, UseMnemonic = false };
        private readonly Button excel = new Button { Name = "quote-export-excel", AutoSize = true, UseMnemonic = false };
        private readonly Button pdf = new Button { Name = "quote-export-pdf", AutoSize = true, UseMnemonic = false };
        private readonly Button save = new Button { Name = "quote-save-draft", AutoSize = true, UseMnemonic = false };
        private readonly Button open = new Button { Name = "quote-open-draft", AutoSize = true, UseMnemonic = false };
        private readonly Button close = new Button { Name = "quote-close", AutoSize = true, UseMnemonic = false, DialogResult = DialogResult.Cancel };
        /// <summary>
        /// Both fonts are created in the constructor and disposed in Dispose.
        /// </summary>
        private readonly Font bold;
        private readonly Font large;
        /// <summary>
        /// Holds schemaVersion, currency, company, notes, customer and a lines list; each line has
        /// its own offers list.
        /// </summary>
        private Dictionary<string, object> quote;
        /// <summary>
        /// The lineId of the line whose offers the options grid is showing, or "" when none is, in
        /// which case StoreActive writes nothing back.
        /// </summary>
        private string active = "";
        /// <summary>
        /// The draft file name; it stays empty until the first save, or until a draft opened from
        /// the drafts folder supplies its own.
        /// </summary>
        private string localName = "";
        private TableLayoutPanel left;
        private TableLayoutPanel optionArea;
        private FlowLayoutPanel itemBar;
        private FlowLayoutPanel optionBar;
        private FlowLayoutPanel more;
        private Panel foot;
        /// <summary>
        /// True while any line has offers; FitBars then leaves the not-added note in the option
        /// bar's width count.
        /// </summary>
        private bool notAddedShown;
        /// <summary>
        /// Set while code fills the grids or the customer box, so the change handlers do not treat
        /// those writes as user edits.
        /// </summary>
        private bool filling;
        /// <summary>
        /// Set by ShowRow while it writes the derived cells, so the requested grid's
        /// CellValueChanged handler does not start again.
        /// </summary>
        private bool computing;
        /// <summary>
        /// Set by every edit; it decides whether opening a draft or closing the form asks first,
        /// and is cleared after a fill, a draft save or a hand-over.
        /// </summary>
        private bool dirty;
        /// <summary>
        /// Either flag lets OnFormClosing close without asking: created after a successful
        /// hand-over, confirmed after the user said yes once.
        /// </summary>
        private bool created;
        private bool confirmed;
        /// <summary>
        /// True while the status line shows a Guard failure, so RefreshAccess can clear that
        /// message once access is back.
        /// </summary>
        private bool blocked;
        /// <summary>
        /// Both are set to dialog-based defaults in the constructor and can be replaced; a null or
        /// empty answer means the user cancelled.
        /// </summary>
        internal Func<string> ChooseFolder;
        internal Func<string> ChooseDraft;
        private TableLayoutPanel root;
        private TableLayoutPanel right;
        private TableLayoutPanel info;
        private TableLayoutPanel totals;
        private Panel sideBox;
        private Label customerHint;
        private Label createHint;
        private Label forCaption;
        private Label totalsCaption;
        /// <summary>
        /// The last level chosen by FitRight, from 0 (everything shown) to 3 (hints hidden,
        /// one-line button, tighter captions).
        /// </summary>
        private int compact;
        private FlowLayoutPanel listGroup;
        private FlowLayoutPanel laterGroup;
        /// <summary>
        /// Guards FitSource against running again while its own height change re-lays the option
        /// area.
        /// </summary>
        private bool fittingSource;
        /// <summary>
        /// Columns the user has dragged; FitColumns keeps their width from then on and never fits
        /// them again.
        /// </summary>
        private readonly HashSet<DataGridViewColumn> userSized = new HashSet<DataGridViewColumn>();
        /// <summary>
        /// Grids whose widths FitColumns is setting right now; their ColumnWidthChanged events are
        /// not taken as user drags.
        /// </summary>
        private readonly HashSet<DataGridView> fittingGrids = new HashSet<DataGridView>();
        /// <summary>
        /// Smaller heading fonts by point size; they are created on demand, shared by both grids,
        /// and disposed with the form.
        /// </summary>
        private readonly Dictionary<float, Font> headingFonts = new Dictionary<float, Font>();
        // Width of the longest word of each heading, by font size and caption.
        private readonly Dictionary<string, int> wordWidths = new Dictionary<string, int>();

        /// <summary>
        /// The ImsDoc from the last ShowTotals call, or null when its figures overflowed.
        /// </summary>
        internal ImsDoc Totals { get; private set; }

        /// <summary>
        /// T and F forward to ManufacturerText, and Txt forwards to SupplierDeskJson.Text.
        /// </summary>
        private static string T(string key) { return ManufacturerText.T(key); }
        private static string F(string key, params object[] values) { return ManufacturerText.F(key, values); }
        private static string Txt(Dictionary<string, object> data, string key) { return SupplierDeskJson.Text(data, key); }

        /// <summary>
        /// Always two decimals with the current culture's grouping, so 1234.5 shows as 1,234.50
        /// under an English culture.
        /// </summary>
        private static string Money(decimal value) { return value.ToString("#,##0.00", CultureInfo.CurrentCulture); }

        // Quantities keep their own scale, so 400 and 400,5 are both shown as typed.
        private static string Amount(decimal value) { return value.ToString("#,##0.##", CultureInfo.CurrentCulture); }

        // A value to duplicate into another document keeps one ASCII dot and no
        // grouping, whatever the thousands separator of the current culture is.
        private static string Plain(decimal value) { return value.ToString("0.######", CultureInfo.InvariantCulture); }

        /// <summary>
        /// Null counts as empty and surrounding spaces are ignored, so " abc " and "ABC" are the
        /// same.
        /// </summary>
        private static bool Same(string a, string b)
        { return string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase); }

        /// <summary>
        /// Two different spellings count as one unit only when both are piece words; "kg" and "KG"
        /// match through Same, while "kg" and "pcs" do not.
        /// </summary>
        private static bool SameUnit(string a, string b)
        { return Same(a, b) || (Pieces.Contains((a ?? "").Trim().TrimEnd('.')) && Pieces.Contains((b ?? "").Trim().TrimEnd('.'))); }

        /// <summary>
        /// Keeps only letters and digits, in upper case, so "ab-12 x" becomes "AB12X" and
        /// punctuation or spacing cannot stop two references from matching.
        /// </summary>
        private static string Key(string text)
        { return new string((text ?? "").Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray()); }

        // A figure is accepted only if it stays below a trillion and has at most
        // six decimal places.
        private static bool Number(string text, out decimal value)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(text)) return false;
            // Any parse failure reports false with zero in value, so callers can read value
            // without checking which failure it was.
            try { value = ImsStore.ParseNumber(text); } catch (Exception) { value = 0; return false; }
            if (!Within(value)) { value = 0; return false; }
            return true;
        }

        private static bool Within(decimal value)
        {
            // For example, 999999999999.5 passes, 1000000000000 fails the size check, and
            // 0.1234567 fails because rounding to six places changes it.
            return Math.Abs(value) < 1000000000000m && decimal.Round(value, 6) == value;
        }

        // True for a readable number that is too large or too precise to be kept.
        private static bool TooLong(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return false;
            // A text that cannot be read at all is not too long here, so callers report it with
            // the plain quantity or price message rather than the digits message.
            try { return !Within(ImsStore.ParseNumber(text)); }
            catch (Exception) { return false; }
        }

        // The same quantity never reads as both 2 and 2.000, so two otherwise equal
        // options can never both tick the same request through that spelling.
        private static string Normal(string text)
        {
            decimal number;
            // A negative or unreadable text is only trimmed; a readable non-negative one is
            // rewritten in the invariant form that Plain gives.
            return Number(text, out number) && number >= 0 ? Plain(number) : (text ?? "").Trim();
        }

        /// <summary>
        /// A null cell value becomes "".
        /// </summary>
        private static string Cell(DataGridViewRow row, string column)
        { return (Convert.ToString(row.Cells[column].Value) ?? "").Trim(); }

        /// <summary>
        /// Gives "" when both brand and reference are empty, and just the one part when the other
        /// is missing.
        /// </summary>
        private static string LineName(Dictionary<string, object> line)
        { return (Txt(line, "brand") + " " + Txt(line, "reference")).Trim(); }

        /// <summary>
        /// Builds the quote from the selected ids, lays out both grids, the side column and the
        /// footer, wires every handler, then fills the requested grid and clears dirty.
        /// </summary>
        internal InventoryManufacturerQuoteForm(Func<Form, ManufacturerCandidateSession> catalogProvider,
            Func<string, List<InventoryQuoteLine>, bool> createQuotation, ImsStore store,
            IEnumerable<int> selectedIds, string warehouseId, Font font, Action guard)
        {
            catalogue = catalogProvider;
            handOver = createQuotation;
            ims = store;
            // An empty warehouse id means all warehouses, and StockOf then reads the item's own
            // quantity.
            warehouse = warehouseId ?? "";
            require = guard;
            Font = font;
            bold = new Font(font, FontStyle.Bold);
            // The create button's font: bold and 1.5 points larger than the form's font.
            large = new Font(font.FontFamily, font.SizeInPoints + 1.5f, FontStyle.Bold);

            // Every fixed size grows with the user's font size so nothing is clipped
            // at larger DPI or a larger font. About 16 pixels per font height is the
            // scale these were sized for.
            int w = Font.Height;
            // The side column starts 18 font heights wide; inner subtracts its 14-pixel left
            // padding, a scroll bar and 4 more pixels to give the width its contents may use.
            int side = w * 18;
            int inner = side - 14 - SystemInformation.VerticalScrollBarWidth - 4;
            // For example, a font height of 20 gives a scale of 1.25 and a starting size of 1475
            // by 900; a height below 16 keeps the scale at 1, so the window never starts smaller
            // than 1180 by 720.
            double scale = Math.Max(1, w / 16.0);

            Name = "inventoryQuoteForm";
            Text = T("quote");
            Size = new Size((int)(1180 * scale), (int)(720 * scale));
            MinimumSize = new Size((int)(1000 * scale), (int)(640 * scale));
            StartPosition = FormStartPosition.CenterParent;
            AutoScaleMode = AutoScaleMode.Font;
            BackColor = Color.FromArgb(247, 248, 243);
            MinimizeBox = false;
            ShowInTaskbar = false;

            // LoadDraft accepts only drafts whose schemaVersion reads "2", which is the value
            // written here.
            quote = new Dictionary<string, object>
            {
                { "schemaVersion", 2 },
                { "currency", CurrencyLedger.BaseCurrency(ims) },
                { "company", ims.Settings.ContainsKey("company") ? ims.Settings["company"] : "" },
                { "notes", "" },
                { "customer", "" },
                { "lines", new List<object>() }
            };
            Dictionary<int, InventoryOfferProfile> units = null;
            // When the profiles cannot be loaded, units stays null and every new line falls back
            // to the piece unit text.
            try { units = InventoryOfferProfiles.Load(ims); } catch (Exception) { }
            // Duplicate ids become one line, and ids not found among the items are skipped without
            // a message.
            foreach (int id in (selectedIds ?? new int[0]).Distinct())
            {
                ImsItem item;
                if (ims.Items.TryGetValue(id, out item))
                    SupplierDeskJson.Arr(quote, "lines").Add(NewLine(item, units));
            }

            foreach (DataGridView grid in new[] { requested, options })
            {
                grid.ReadOnly = false;
                grid.AllowUserToResizeRows = false;
                grid.AllowUserToResizeColumns = true;
                grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
                // Editing starts as soon as a cell is entered, so a typed figure goes straight
                // into the cell.
                grid.EditMode = DataGridViewEditMode.EditOnEnter;
                grid.BorderStyle = BorderStyle.FixedSingle;
            }
            foreach (Button button in new[] { otherBrands, addOption, removeItem, removeOption, showSource, excel, pdf, save, open, close })
                button.Padding = new Padding(4, 0, 4, 0);

            // The second argument is the fill weight FitColumns shares room by; the third makes
            // the column editable and the fourth aligns it right.
            requested.Columns.AddRange(
                Col("reference", 86, false, false), Col("brand", 72, false, false), Col("description", 130, false, false),
                Col("stock", 58, false, true), Col("quantity", 64, true, true), Col("unit", 54, true, false),
                Col("unitPrice", 76, true, true), Col("lineTotal", 96, false, true),
                Col("optionCount", 62, false, false));
            options.Columns.AddRange(
                Col("manufacturer", 70, true, false), Col("offeredReference", 86, true, false), Col("description", 94, true, false),
                Col("unit", 54, true, false), Col("quantity", 64, true, true), Col("unitPrice", 76, true, true),
                Col("availability", 110, true, false), Col("leadTime", 72, true, false), Col("remarks", 96, true, false));
            NarrowestColumns(requested, font);
            NarrowestColumns(options, font);

            // Four rows: the intro spanning both columns, the body with the grids on the left and
            // the side column on the right, the status line, and the footer.
            root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 4, Padding = new Padding(10, 8, 10, 8) };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, side));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var intro = new Label { Name = "quote-intro", AutoSize = true, Dock = DockStyle.Fill, Padding = new Padding(8, 7, 8, 7), BackColor = Color.FromArgb(245, 234, 193), Margin = new Padding(0, 0, 0, 4), UseMnemonic = false, Text = T("qIntro") };
            root.Controls.Add(intro, 0, 0);
            root.SetColumnSpan(intro, 2);

            // Rows are the items caption, the requested grid at 58%, its button bar, the options
            // caption, the option area at 42%, and the option bar; the source toggle swaps the two
            // percentages.
            left = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 6, Margin = new Padding(0) };
            left.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            left.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            left.RowStyles.Add(new RowStyle(SizeType.Percent, 58f));
            left.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            left.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            left.RowStyles.Add(new RowStyle(SizeType.Percent, 42f));
            left.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            requested.Margin = new Padding(0, 3, 0, 3);
            left.Controls.Add(Caption(T("qItems")), 0, 0);
            left.Controls.Add(requested, 0, 1);
            otherBrands.Text = T("qOtherBrands");
            addOption.Text = T("qAddOption");
            removeItem.Text = T("qRemoveItem");
            itemBar = Bar();
            itemBar.Controls.Add(otherBrands);
            itemBar.Controls.Add(addOption);
            itemBar.Controls.Add(removeItem);
            left.Controls.Add(itemBar, 0, 2);

            optionsCaption.Font = bold;
            left.Controls.Add(optionsCaption, 0, 3);

            optionArea = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = new Padding(0) };
            optionArea.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            optionArea.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            optionArea.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // The options grid and the no-options label share one panel; ShowActive makes exactly
            // one of them visible.
            var grids = new Panel { Dock = DockStyle.Fill, Margin = new Padding(0, 3, 0, 3) };
            noOptions.Text = T("qNoOptions");
            grids.Controls.Add(options);
            grids.Controls.Add(noOptions);
            source.Height = w * 5 + 8;
            optionArea.Controls.Add(grids, 0, 0);
            optionArea.Controls.Add(source, 0, 1);
            left.Controls.Add(optionArea, 0, 4);
            // The source box height depends on the option area's height and on the grid's header
            // height, so both changes refit it.
            optionArea.ClientSizeChanged += delegate { FitSource(); };
            options.ColumnHeadersHeightChanged += delegate { FitSource(); };
            removeOption.Text = T("qRemoveOption");
            showSource.Text = T("qShowSource");
            optionBar = Bar();
            notAdded.Text = T("qNotAdded");
            optionBar.Controls.Add(removeOption);
            optionBar.Controls.Add(showSource);
            optionBar.Controls.Add(notAdded);
            left.Controls.Add(optionBar, 0, 5);

            root.Controls.Add(left, 0, 1);

            right = new TableLayoutPanel { Name = "quote-right", Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(14, 0, 0, 0), Margin = new Padding(0) };
            right.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            // Row 0 starts at 100 pixels but FitRight sets its real height once the column has a
            // size.
            right.RowStyles.Add(new RowStyle(SizeType.Absolute, 100f));
            right.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            right.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            sideBox = new Panel { Name = "quote-side", Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(0), Margin = new Padding(0) };
            info = new TableLayoutPanel { Name = "quote-side-content", Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 1, Padding = new Padding(0), Margin = new Padding(0) };
            info.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            sideBox.Controls.Add(info);
            // Appends a control on a new auto-sized row; the post-increment uses the old row count
            // as the new row's index.
            Action<Control> line = control =>
            {
                info.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                info.Controls.Add(control, 0, info.RowCount++);
            };
            forCaption = Caption(T("qFor"));
            line(forCaption);
            line(new Label { Text = T("qCustomer"), AutoSize = true, UseMnemonic = false, Margin = new Padding(0, 0, 0, 2) });
            customer.Width = inner;
            try
            {
                // Only customers that are not archived are offered, sorted by name; a failure
                // leaves the list empty, and the box still takes free text.
                foreach (var c in ims.Customers.Values.Where(c => !ims.IsCustomerArchived(c.Id)).OrderBy(c => c.Name))
                    customer.Items.Add(c.Name);
            }
            catch (Exception) { }
            customerHint = Hint(T("qCustomerHint"), inner);
            line(customer);
            line(customerHint);
            scope.MaximumSize = new Size(inner, 0);
            line(scope);

            totalsCaption = Caption(T("qTotals"));
            line(totalsCaption);
            totals = new TableLayoutPanel { Name = "quote-totals", ColumnCount = 2, AutoSize = true, MinimumSize = new Size(inner, 0), MaximumSize = new Size(inner, 0), Margin = new Padding(0, 0, 0, 2) };
            totals.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            totals.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            // Five key/value rows; the key column takes the spare width and each value is anchored
            // right. The subtotal and tax keys get their text in ShowTotals because it includes a
            // count and a rate.
            foreach (var pair in new[] { new[] { subtotalKey, subtotalValue }, new[] { taxKey, taxValue }, new[] { totalKey, totalValue }, new[] { stampKey, stampValue }, new[] { netKey, netValue } })
            {
                totals.RowCount += 1;
                totals.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                pair[0].AutoSize = pair[1].AutoSize = true;
                pair[0].UseMnemonic = pair[1].UseMnemonic = false;
                pair[0].Margin = pair[1].Margin = new Padding(0, 2, 0, 2);
                pair[1].Anchor = AnchorStyles.Right;
                totals.Controls.Add(pair[0], 0, totals.RowCount - 1);
                totals.Controls.Add(pair[1], 1, totals.RowCount - 1);
            }
            totalKey.Text = T("qTotal");
            stampKey.Text = T("qStamp");
            netKey.Text = T("qNet");
            line(totals);

            createHint = Hint(T("qCreateHint"), inner);
            createHint.Name = "quote-create-hint";
            createHint.Margin = new Padding(0, 6, 0, 0);
            line(createHint);

            create.Text = T("qCreate");
            create.Font = large;
            create.Width = inner;
            create.Height = w * 2 + 14;
            TextAccessController.SetHelp(customer, T("qCustomerHint"));
            TextAccessController.SetHelp(create, T("qCreateHint"));
            // Help for the unit column points to the unit list, the same text shown in the status
            // line after a unit edit.
            TextAccessController.SetHelp(requested.Columns["unit"], T("sUnitList"));

            right.Controls.Add(sideBox, 0, 0);
            right.Controls.Add(create, 0, 1);
            root.Controls.Add(right, 1, 1);
            root.Controls.Add(status, 0, 2);
            root.SetColumnSpan(status, 2);

            excel.Text = T("qExcel");
            pdf.Text = T("qPdf");
            save.Text = T("qSaveDraft");
            open.Text = T("qOpenDraft");
            close.Text = L.T("btnClose");

            // Exports and drafts in one left group, closing on its own at the right.
            more = new FlowLayoutPanel { WrapContents = true, Location = new Point(0, 0), Margin = new Padding(0) };
            listGroup = Group(new Label { Text = T("qList"), AutoSize = true, UseMnemonic = false, Margin = new Padding(0, 7, 2, 0), ForeColor = Grey }, excel, pdf);
            laterGroup = Group(new Label { Text = T("qLater"), AutoSize = true, UseMnemonic = false, Margin = new Padding(0, 7, 2, 0), ForeColor = Grey }, save, open);
            laterGroup.Margin = new Padding(14, 0, 0, 0);
            more.Controls.Add(listGroup);
            more.Controls.Add(laterGroup);
            // The footer's height here is only a start; FitBars sets it to the taller of the
            // wrapped groups and the close button.
            foot = new Panel { Dock = DockStyle.Fill, Margin = new Padding(0), Height = w * 2 };
            foot.Controls.Add(more);
            foot.Controls.Add(close);
            root.Controls.Add(foot, 0, 3);
            root.SetColumnSpan(foot, 2);

            Controls.Add(root);
            CancelButton = close;
            ActiveControl = requested;

            // The bars depend on the left panel's and the footer's widths, so both changes refit
            // them.
            left.ClientSizeChanged += delegate { FitBars(); };
            foot.ClientSizeChanged += delegate { FitBars(); };
            FitBars();
            root.ClientSizeChanged += delegate { FitSide(); };
            right.ClientSizeChanged += delegate { FitRight(); };
            FitSide();

            foreach (DataGridView grid in new[] { requested, options })
            {
                // A grid is refitted when its size or visibility changes and when its vertical
                // scroll bar appears or goes, since that changes the room for columns.
                EventHandler fit = delegate { FitColumns(grid); FitHeadings(grid); };
                grid.SizeChanged += fit;
                grid.VisibleChanged += fit;
                foreach (var bar in grid.Controls.OfType<VScrollBar>()) bar.VisibleChanged += fit;

                // Width changes that FitColumns makes itself are ignored; any other change is a
                // user drag, and the dragged column keeps its width from then on.
                grid.ColumnWidthChanged += delegate(object sender, DataGridViewColumnEventArgs e)
                {
                    if (fittingGrids.Contains(grid)) return;
                    userSized.Add(e.Column);
                    // One dragged line must settle before an automatic fit moves the
                    // rest, or a grid refits on every pixel the mouse moves.
                    try { if (IsHandleCreated && !IsDisposed) BeginInvoke(new Action(delegate { if (!IsDisposed) { FitColumns(grid); FitHeadings(grid); } })); }
                    catch (Exception) { }
                };
            }

            // Returns the chosen folder, or null when the dialog is cancelled.
            ChooseFolder = delegate
            {
                using (var dialog = new FolderBrowserDialog { Description = T("qExportFolder") })
                    return dialog.ShowDialog(this) == DialogResult.OK ? dialog.SelectedPath : null;
            };
            // Starts in the SupplierDesk folder under the store folder when it exists, otherwise
            // in the store folder, and lists only warehouse-quote-*.json files.
            ChooseDraft = delegate
            {
                string folder = Path.Combine(ims.Folder, "SupplierDesk");
                using (var dialog = new OpenFileDialog { Filter = T("qDraftFiles") + "|warehouse-quote-*.json", InitialDirectory = Directory.Exists(folder) ? folder : ims.Folder, RestoreDirectory = true })
                    return dialog.ShowDialog(this) == DialogResult.OK ? dialog.FileName : null;
            };

            // Moving to a cell of another line first stores the options grid into the old line's
            // offers, then shows the new line's offers.
            requested.CurrentCellChanged += delegate
            {
                if (filling) return;
                if (Txt(Current(), "lineId") != active) { StoreActive(); ShowActive(); }
            };
            // Committing as soon as the cell becomes dirty raises CellValueChanged while the user
            // is still typing, so the row total and the totals follow each keystroke.
            requested.CurrentCellDirtyStateChanged += delegate
            {
                if (requested.IsCurrentCellDirty) requested.CommitEdit(DataGridViewDataErrorContexts.Commit);
            };

            requested.CellValueChanged += delegate(object sender, DataGridViewCellEventArgs e)
            {
                // Writes made while filling or by ShowRow's own derived cells, and header events,
                // are not edits.
                if (filling || computing || e.RowIndex < 0 || e.ColumnIndex < 0) return;
                string column = requested.Columns[e.ColumnIndex].Name;
                // Only quantity, unit and price are editable in this grid, and only they change
                // the totals.
                if (column != "quantity" && column != "unit" && column != "unitPrice") return;
                dirty = true;
                try
                {
                    ShowRow(requested.Rows[e.RowIndex]);
                    ShowTotals();
                    // A unit edit shows the unit list help; a quantity or price edit shows its
                    // problem, or clears the previous problem note when there is none.
                    Note(column == "unit" ? T("sUnitList") : CellProblem(requested.Rows[e.RowIndex], column));
                    // When the edited row is the current one, offers standing for its item are
                    // mirrored again so they show the new figures.
                    if (requested.CurrentRow != null && requested.CurrentRow.Index == e.RowIndex)
                        ShowOwn();
                }
                catch (Exception error) { Say(error.Message); }
                // After an edit has been committed while its editor is still open, the editor is
                // redrawn from the committed cell value.
                if (requested.IsCurrentCellInEditMode && !requested.IsCurrentCellDirty && requested.CurrentCell != null &&
                    requested.CurrentCell.RowIndex == e.RowIndex && requested.CurrentCell.ColumnIndex == e.ColumnIndex)
                    requested.RefreshEdit();
            };
            // Bad cell values are kept out of exceptions; ShowRow flags them and CellProblem
            // explains them.
            requested.DataError += delegate(object sender, DataGridViewDataErrorEventArgs e) { e.ThrowException = false; };

            // Any offer edit marks the quote dirty; renaming an offer's manufacturer or reference
            // can end its tie to the line's own item, so ShowOwn runs again to unlock its mirrored
            // cells.
            options.CellValueChanged += delegate(object sender, DataGridViewCellEventArgs e)
            {
                if (filling || e.RowIndex < 0) return;
                dirty = true;
                string column = e.ColumnIndex >= 0 ? options.Columns[e.ColumnIndex].Name : "";
                if (column == "manufacturer" || column == "offeredReference")
                    ShowOwn();
                FitColumns(options);
                FitHeadings(options);
            };
            options.SelectionChanged += delegate { if (!filling) ShowSource(); };
            options.CurrentCellChanged += delegate { if (!filling) ShowSource(); };
            options.DataError += delegate(object sender, DataGridViewDataErrorEventArgs e) { e.ThrowException = false; };
            customer.TextChanged += delegate { if (!filling) dirty = true; };

            // Run turns any exception from these actions into the status text, so a failed action
            // leaves the form open.
            otherBrands.Click += delegate { Run(AddChoices); };
            addOption.Click += delegate { Run(AddManual); };
            removeItem.Click += delegate { Run(RemoveItem); };
            removeOption.Click += delegate { Run(RemoveOption); };
            // Showing the source box gives the options area 58% and the requested grid 42%; hiding
            // it swaps them back.
            showSource.Click += delegate
            {
                source.Visible = !source.Visible;
                showSource.Text = T(source.Visible ? "qHideSource" : "qShowSource");
                left.RowStyles[1].Height = source.Visible ? 42 : 58;
                left.RowStyles[4].Height = source.Visible ? 58 : 42;
                FitSource();
                ShowSource();
                FitBars();
            };

            create.Click += delegate { Run(CreateQuotation); };
            save.Click += delegate { Run(SaveDraft); };
            open.Click += delegate { Run(OpenDraft); };
            excel.Click += delegate { Run(delegate { Export(false); }); };
            pdf.Click += delegate { Run(delegate { Export(true); }); };

            timer.Tick += delegate { RefreshAccess(); };
            // Sizes are only reliable once the form is shown, so every fit runs again here, after
            // the first quantity cell is selected when no cell is current.
            Shown += delegate
            {
                if (requested.CurrentCell == null && requested.Rows.Count > 0)
                    try { requested.CurrentCell = requested.Rows[0].Cells["quantity"]; } catch (Exception) { }
                FitSide();
                FitBars();
                foreach (var grid in new[] { requested, options }) { FitColumns(grid); FitHeadings(grid); }
                RefreshAccess();
                timer.Start();
            };
            FormClosed += delegate { timer.Stop(); };
            // A failure while filling, such as a Guard refusal, becomes the status text instead of
            // stopping the form from opening.
            try
            {
                FillRequested();
                int count = requested.Rows.Count;
                Say(count == 1 ? T("sOpenedOne") : count == 0 ? T("sNoItems") : F("sOpened", count));
            }
            catch (Exception error)
            {
                Say(error.Message);
            }
            // The fill is not a user edit, so the quote starts clean.
            dirty = false;
            RefreshAccess();
        }

        private Label Caption(string text)
        {
            return new Label { Text = text, AutoSize = true, Font = bold, Margin = new Padding(0, 8, 0, 3), UseMnemonic = false };
        }

        private static Label Hint(string text, int width)
        {
            return new Label { Text = text, AutoSize = true, MaximumSize = new Size(width, 0), ForeColor = Grey, Margin = new Padding(0, 2, 0, 6), UseMnemonic = false };
        }

        private static FlowLayoutPanel Bar()
        {
            return new FlowLayoutPanel { Anchor = AnchorStyles.Top | AnchorStyles.Left, WrapContents = true, Margin = new Padding(0, 4, 0, 0) };
        }

        // Each bar is given the width of its panel and the height its wrapped
        // rows need; the close button sits at the bottom right of the footer.
        private void FitBars()
        {
            if (left == null || foot == null || more == null) return;
            // Both widths are kept at 120 pixels or more, so a form not yet laid out still gets
            // usable bars.
            int width = Math.Max(120, left.ClientSize.Width);
            int deep = Math.Max(120, foot.ClientSize.Width);
            Size closed = close.GetPreferredSize(Size.Empty);
            notAdded.MaximumSize = new Size(Math.Max(100, width - 16), 0);
            FitBar(itemBar, width, null);
            // While no line has offers, the note is visible only if it fits, so it is left out of
            // the height count.
            FitBar(optionBar, width, notAddedShown ? null : notAdded);
            // What is left of the footer beside the close button is the room for
            // the groups.
            int room = Math.Max(120, deep - closed.Width - 8);
            foreach (var group in new[] { listGroup, laterGroup })
            {
                if (group == null) continue;
                // Each group may grow up to the room less its own margin, never below 60; for
                // example, a 900-pixel footer with an 80-pixel close button leaves 812, so the
                // later group, with its 14-pixel left margin, may reach 798.
                var need = new Size(Math.Max(60, room - group.Margin.Horizontal), 0);
                if (group.MaximumSize != need) group.MaximumSize = need;
            }
            FitBar(more, room, null);

            // The footer is as tall as the wrapped groups or the close button, whichever is
            // taller.
            int rowHeight = Math.Max(more.Height, closed.Height);
            if (foot.Height != rowHeight) foot.Height = rowHeight;
            // The close button is pinned to the footer's bottom right corner.
            var target = new Rectangle(deep - closed.Width, rowHeight - closed.Height, closed.Width, closed.Height);
            if (close.Bounds != target) close.Bounds = target;
        }

        /// <summary>
        /// Repeats the wrapping a flow panel would do to find how tall the bar must be, then gives
        /// the bar the full room and that height.
        /// </summary>
        private static void FitBar(FlowLayoutPanel bar, int room, Control hidden)
        {
            int x = 0, y = 0, rowHeight = 0;
            foreach (Control control in bar.Controls)
            {
                if (ReferenceEquals(control, hidden)) continue;
                // An auto-sized control is measured at its maximum width when it has one, so a
                // wrapping label counts its wrapped height.
                var own = control.AutoSize ? control.GetPreferredSize(control.MaximumSize.Width > 0 ? new Size(control.MaximumSize.Width, 0) : Size.Empty) : control.Size;
                int w = own.Width + control.Margin.Horizontal;
                int h = own.Height + control.Margin.Vertical;
                // A control moves to a new row only when the row already holds something, so a
                // control wider than the room still takes a row of its own; with room 300 and
                // three 120-pixel controls, the third starts a second row.
                if (x > 0 && x + w > room) { y += rowHeight; x = 0; rowHeight = 0; }
                x += w;
                rowHeight = Math.Max(rowHeight, h);
            }
            // Height is at least 1, even for an empty bar.
            var target = new Size(room, Math.Max(1, y + rowHeight));
            if (bar.Size != target) bar.Size = target;
        }

        // The source box below the options grid takes at most five lines and at
        // least one, leaving the grid room for its headings and two rows.
        private void FitSource()
        {
            if (optionArea == null || !source.Visible || fittingSource) return;
            int available = optionArea.ClientSize.Height;
            if (available <= 0) return;
            // Uses the first row's height when there are rows, otherwise the template's, to keep
            // room for two rows.
            int rows = options.Rows.Count > 0 ? options.Rows[0].Height : options.RowTemplate.Height;
            int chrome = options.ColumnHeadersHeight + rows * 2 + 4
                         + options.Parent.Margin.Vertical + SystemInformation.HorizontalScrollBarHeight;
            // For example, with a font height of 16 the box stays between 24 and 88 pixels; with
            // 300 pixels available and 126 taken by the grid and margins, it gets the 88-pixel
            // maximum.
            int height = Math.Max(Font.Height + 8,
                Math.Min(Font.Height * 5 + 8, available - chrome - source.Margin.Vertical));
            if (source.Height != height)
            {
                // Changing the height re-lays the option area and raises ClientSizeChanged, which
                // the flag turns back.
                fittingSource = true;
                try { source.Height = height; }
                finally { fittingSource = false; }
            }
        }

        // Every column keeps at least 40 pixels.
        private static void NarrowestColumns(DataGridView grid, Font font)
        {
            foreach (DataGridViewColumn column in grid.Columns)
                column.MinimumWidth = 40;
        }

        // Columns are shared out by their fill weight, each at least as wide as its
        // longest heading word and, where it matters, its content. If that does not
        // fit, the headings get smaller fonts and the option count column is hidden.
        private void FitColumns(DataGridView grid)
        {
            // A grid already being fitted is skipped, which stops width changes from starting a
            // second fit.
            if (grid.Columns.Count == 0 || grid.Width <= 0 || fittingGrids.Contains(grid)) return;
            VScrollBar scrollBar = grid.Controls.OfType<VScrollBar>().FirstOrDefault();
            // The room leaves out 2 pixels for the border and the vertical scroll bar while it is
            // showing.
            int room = grid.ClientSize.Width - 2 - (scrollBar != null && scrollBar.Visible ? scrollBar.Width : 0);
            if (room <= 0) return;
            // The option count column is included even while hidden, so it can be shown again when
            // room returns.
            var columns = grid.Columns.Cast<DataGridViewColumn>().Where(c => c.Visible || c.Name == "optionCount").ToList();
            int count = columns.Count;
            if (count == 0) return;
            Font cellFont = grid.DefaultCellStyle.Font ?? grid.Font;
            // Content widths do not depend on the heading font, so they are measured once for all
            // attempts.
            int[] content = columns.Select(c => ContentWidth(grid, c, cellFont)).ToArray();
            int[] want = null;
            Font headingFont = grid.Font;
            bool fits = false;
            bool without = false;
            List<float> sizes = HeadingSizes(grid.Font).ToList();
            // The index of the option count column while the user has not sized it, otherwise -1;
            // the options grid has no such column, so there it is always -1.
            int counted = columns.FindIndex(c => c.Name == "optionCount" && !userSized.Contains(c));
            // While the option count column is still shown, attempts 0 and 1 must fit even with a
            // vertical scroll bar showing.
            int roomWithBar = grid.ClientSize.Width - 2 - SystemInformation.VerticalScrollBarWidth;
            // When skip is set, the option count column's width is left out of the sum.
            Func<int[], bool, int> total = (widths, skip) =>
            {
                int sum = 0;
                for (int index = 0; index < widths.Length; index++)
                    if (!skip || index != counted) sum += widths[index];
                return sum;
            };
            // Tier 0 gives every column except description and remarks room for its content; tier
            // 1 only the figure columns and reference; tier 2 only the figure columns. Other
            // columns get their longest heading word, and user-sized columns keep their width.
            Func<int, Font, int[]> widthsFor = (tier, font) =>
            {
                int[] widths = new int[count];
                for (int index = 0; index < count; index++)
                {
                    DataGridViewColumn column = columns[index];
                    int word = WordWidth(column.HeaderText, font);
                    if (userSized.Contains(column))
                        widths[index] = Math.Max(column.MinimumWidth, column.Width);
                    else
                    {
                        bool showContent = tier == 0 ? !FillColumns.Contains(column.Name)
                            : FigureColumns.Contains(column.Name) || (tier == 1 && column.Name == "reference");
                        widths[index] = showContent ? Math.Max(word, content[index]) : word;
                    }
                }
                return widths;
            };
            // Attempt 0 tries tier 0 at the full heading size with the count column; attempt 1
            // tries tier 1 at each heading size; attempt 2 tries tier 1 without the count column;
            // attempt 3 tries tier 2. The mapping gives tiers 0, 1, 1 and 2.
            for (int attempt = 0; attempt < 4 && !fits; attempt++)
            {
                int tier = attempt < 2 ? attempt : attempt - 1;
                without = attempt >= 2 && counted >= 0;
                // Without a count column to hide, attempt 2 would repeat attempt 1 and is skipped.
                if (attempt == 2 && counted < 0) continue;
                foreach (float size in tier == 0 ? sizes.Take(1) : sizes)
                {
                    headingFont = HeadingFont(grid.Font, size);
                    want = widthsFor(tier, headingFont);
                    if (total(want, without) <= (counted >= 0 && attempt < 2 ? roomWithBar : room)) { fits = true; break; }
                }
            }
            // When nothing fits, the smallest heading font and tier 1 are used with the count
            // column hidden, and the horizontal scroll bar takes the overflow.
            if (!fits)
            {
                headingFont = HeadingFont(grid.Font, sizes[sizes.Count - 1]);
                want = widthsFor(1, headingFont);
                without = counted >= 0;
            }

            fittingGrids.Add(grid);
            bool toggled = false;
            try
            {
                if (counted >= 0)
                {
                    DataGridViewColumn optional = columns[counted];
                    // Visibility changes only when it differs from what the chosen attempt needs;
                    // toggled asks for a second fit at the end.
                    if (optional.Visible == without) { optional.Visible = !without; toggled = true; }
                    if (without)
                    {
                        // The hidden column is taken out of the local lists so the indexes below
                        // line up with the wanted widths.
                        columns.RemoveAt(counted);
                        want = want.Where((width, position) => position != counted).ToArray();
                        count = columns.Count;
                    }
                }
                Font current = grid.ColumnHeadersDefaultCellStyle.Font ?? grid.Font;
                if (!current.Equals(headingFont))
                    grid.ColumnHeadersDefaultCellStyle.Font = ReferenceEquals(headingFont, grid.Font) ? null : headingFont;

                // User-sized columns take their widths first; the rest of the room is shared by
                // fill weight. A free column whose share is below its wanted width is pinned at
                // that width, and sharing starts over without it.
                int rest = room;
                int used = 0;
                int[] widthsSet = new int[count];
                bool[] free = new bool[count];
                float weight = 0f;
                for (int i = 0; i < count; i++)
                {
                    if (userSized.Contains(columns[i])) { widthsSet[i] = want[i]; rest -= widthsSet[i]; }
                    else { free[i] = true; weight += columns[i].FillWeight; }
                }
                bool changed = true;
                while (changed && weight > 0f)
                {
                    changed = false;
                    for (int i = 0; i < count; i++)
                    {
                        // For example, with 400 pixels left, two free columns of weight 100 and
                        // wanted widths 250 and 50: the first column's share of 200 is too small,
                        // so it is pinned at 250, leaving 150 for the second, which then gets all
                        // 150.
                        if (free[i] && !(rest * columns[i].FillWeight / weight >= want[i]))
                        {
                            widthsSet[i] = want[i];
                            free[i] = false;
                            rest -= widthsSet[i];
                            weight -= columns[i].FillWeight;
                            changed = true;
                            break;
                        }
                    }
                }
                for (int i = 0; i < count; i++)
                {
                    // The loop above leaves only columns whose share covers their wanted width, so
                    // Math.Max matters only for rounding.
                    if (free[i]) widthsSet[i] = Math.Max(want[i], (int)(rest * columns[i].FillWeight / weight));
                    used += widthsSet[i];
                }
                // Pixels lost to integer division go to the description column when it is free,
                // otherwise to the last free column.
                if (room > used)
                {
                    int spare = columns.FindIndex(c => c.Name == "description" && !userSized.Contains(c));
                    if (spare < 0) spare = columns.FindLastIndex(c => !userSized.Contains(c));
                    if (spare >= 0) widthsSet[spare] += room - used;
                }
                for (int i = 0; i < count; i++)
                {
                    int width = Math.Max(columns[i].MinimumWidth, widthsSet[i]);
                    if (columns[i].Width != width) columns[i].Width = width;
                }
                // A horizontal scroll bar appears only when the columns end up wider than the
                // room.
                ScrollBars scroll = columns.Sum(c => c.Width) > room ? ScrollBars.Both : ScrollBars.Vertical;
                if (grid.ScrollBars != scroll) grid.ScrollBars = scroll;
            }
            finally { fittingGrids.Remove(grid); }
            // Showing or hiding a column changes the room and the layout, so the grid is fitted
            // once more.
            if (toggled)
            {
                FitColumns(grid);
                FitHeadings(grid);
            }
        }

        // The widest of the longest texts in a column, measuring at most 24 of them.
        private static int ContentWidth(DataGridView grid, DataGridViewColumn column, Font font)
        {
            int longest = 0;
            foreach (DataGridViewRow row in grid.Rows)
            {
                string text = Convert.ToString(row.Cells[column.Index].Value) ?? "";
                // The first pass finds only the longest text length, counted in characters, so
                // only the texts near it are measured.
                if (text.Length > longest) longest = text.Length;
            }
            if (longest == 0) return 0;
            int width = 0;
            var measured = new HashSet<string>();
            foreach (DataGridViewRow row in grid.Rows)
            {
                string text = Convert.ToString(row.Cells[column.Index].Value) ?? "";
                // Texts at most one character shorter than the longest are measured, each distinct
                // text once; with lengths 10, 9 and 5, only the first two are measured.
                if (text.Length >= longest - 1 && measured.Count < 24 && measured.Add(text))
                    width = Math.Max(width, TextRenderer.MeasureText(text, font).Width);
            }
            // Six pixels are added for the cell's padding.
            return width + 6;
        }

        // The grid's own size first, then one point smaller at a time down to 9.
        private static IEnumerable<float> HeadingSizes(Font font)
        {
            float size = font.SizeInPoints;
            yield return size;
            for (float smaller = size - 1f; smaller > 9f; smaller--)
                yield return smaller;
            // For 12 points this gives 12, 11, 10 and 9; for 9.5 it gives 9.5 and 9; at 9 or below
            // only the grid's own size is returned.
            if (size > 9f) yield return 9f;
        }

        private Font HeadingFont(Font font, float size)
        {
            // A size at or above the grid's own returns the grid font itself, so only smaller
            // fonts are created, cached and later disposed.
            if (size >= font.SizeInPoints) return font;
            Font smaller;
            if (!headingFonts.TryGetValue(size, out smaller))
            {
                smaller = new Font(font.FontFamily, size, font.Style);
                headingFonts[size] = smaller;
            }
            return smaller;
        }

        private int WordWidth(string heading, Font font)
        {
            // The key joins the point size and the heading, so each caption is measured once per
            // size.
            string key = font.SizeInPoints.ToString(CultureInfo.InvariantCulture) + "|" + heading;
            int width;
            if (wordWidths.TryGetValue(key, out width)) return width;
            // Each word is measured without padding and given 8 pixels more; a heading with no
            // longer word still gets 40 pixels.
            width = 40;
            foreach (string word in (heading ?? "").Split(' '))
                width = Math.Max(width, TextRenderer.MeasureText(word, font, Size.Empty, TextFormatFlags.NoPadding).Width + 8);
            wordWidths[key] = width;
            return width;
        }

        private static DataGridViewTextBoxColumn Col(string name, int weight, bool edit, bool right)
        {
            DataGridViewTextBoxColumn column = new DataGridViewTextBoxColumn();
            column.Name = name;
            column.HeaderText = ManufacturerText.Column(name);
            column.FillWeight = weight;
            column.ReadOnly = !edit;
            // Sorting is off, so rows stay in the order of the quote's lines.
            column.SortMode = DataGridViewColumnSortMode.NotSortable;
            // Quantity and price cells accept 22 characters, every other column 200.
            column.MaxInputLength = name == "quantity" || name == "unitPrice" ? 22 : 200;
            if (right) column.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            if (!edit) column.DefaultCellStyle.BackColor = Fixed;
            return column;
        }

        // Column headings wrap only at spaces; the header row is made tall enough
        // for the heading that needs the most lines.
        private static void FitHeadings(DataGridView grid)
        {
            try
            {
                if (grid.Columns.Count == 0 || grid.Width <= 0) return;
                Font font = grid.ColumnHeadersDefaultCellStyle.Font ?? grid.Font;
                int lines = 1;
                // The width of one space is the difference between "a a" and "aa", which includes
                // the kerning the font really uses.
                int space = TextRenderer.MeasureText("a a", font, Size.Empty, TextFormatFlags.NoPadding).Width
                          - TextRenderer.MeasureText("aa", font, Size.Empty, TextFormatFlags.NoPadding).Width;
                foreach (DataGridViewColumn column in grid.Columns)
                {
                    if (!column.Visible) continue;
                    // Ten pixels of each column are kept for the cell padding before words are
                    // laid out.
                    int room = column.Width - 10;
                    int count = 1;
                    int used = 0;
                    foreach (string word in column.HeaderText.Split(' '))
                    {
                        int width = TextRenderer.MeasureText(word, font, Size.Empty, TextFormatFlags.NoPadding).Width;
                        // The first word always takes a line, even when it is wider than the
                        // column, so a single long word never adds a line by itself.
                        if (used == 0) used = width;
                        else if (used + space + width <= room) used += space + width;
                        else { count++; used = width; }
                    }
                    lines = Math.Max(lines, count);
                }
                // For example, headings needing three lines at a 15-pixel font height make the
                // header row 53 pixels high.
                int height = lines * font.Height + 8;
                // Automatic header sizing is switched off so the height set here is kept.
                if (grid.ColumnHeadersHeightSizeMode != DataGridViewColumnHeadersHeightSizeMode.DisableResizing)
                    grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
                if (grid.ColumnHeadersHeight != height) grid.ColumnHeadersHeight = height;
            }
            catch (Exception) { }
        }

        private static void Flag(DataGridViewCell cell, Color color)
        {
            if (color.IsEmpty)
            {
                // Clearing a cell that never had its own style is skipped, which avoids creating a
                // style object for it.
                if (!cell.HasStyle) return;
                cell.Style.BackColor = Color.Empty;
                cell.Style.SelectionBackColor = Color.Empty;
                cell.Style.SelectionForeColor = Color.Empty;
            }
            else
            {
                // The selection colours are set too, so the mark stays visible while the cell is
                // selected.
                cell.Style.BackColor = color;
                cell.Style.SelectionBackColor = color;
                cell.Style.SelectionForeColor = Color.Black;
            }
        }

        private void Say(string text) { status.Text = text ?? ""; }

        // A problem in the edited cell is shown; once it is gone, the note is
        // cleared only if it is still the one shown.
        private string cellNote = "";
        private void Note(string problem)
        {
            if (!string.IsNullOrEmpty(problem)) { Say(problem); cellNote = problem; return; }
            if (cellNote != "") { if (status.Text == cellNote) Say(""); cellNote = ""; }
        }

        /// <summary>
        /// A catalogue that is still preparing and any other failure show their message; a
        /// cancellation shows the nothing-done text.
        /// </summary>
        private void Run(Action action)
        {
            try { action(); }
            catch (CataloguePreparingException error) { Say(error.Message); }
            catch (OperationCanceledException) { Say(T("sNothing")); }
            catch (Exception error) { Say(error.Message); }
        }

        // The form is shrunk to the working area of its screen once it loads.
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            try { FitToArea(Screen.FromControl(Owner ?? this).WorkingArea); }
            catch (Exception) { }
        }

        internal void FitToArea(Rectangle area)
        {
            // The minimum size is lowered first, because the form cannot be made smaller than its
            // minimum.
            if (MinimumSize.Width > area.Width || MinimumSize.Height > area.Height)
                MinimumSize = new Size(Math.Min(MinimumSize.Width, area.Width), Math.Min(MinimumSize.Height, area.Height));
            if (Width > area.Width || Height > area.Height)
            {
                Size = new Size(Math.Min(Width, area.Width), Math.Min(Height, area.Height));
                // After shrinking, the form is centred on its owner again.
                if (StartPosition == FormStartPosition.CenterParent && Owner != null) CenterToParent();
            }
        }

        private void Guard()
        {
            // Both checks throw to refuse; RefreshAccess catches that to disable the form, and
            // every action runs it before touching the quote.
            InventoryManufacturerQuoteExport.Guard(ims);
            if (require != null) require();
        }

        private Dictionary<string, object> Current()
        {
            // Without a current row this returns a new empty dictionary, so callers test Count or
            // an empty lineId.
            return requested.CurrentRow != null ? SupplierDeskJson.Obj(requested.CurrentRow.Tag) : new Dictionary<string, object>();
        }

        private List<Dictionary<string, object>> Lines()
        {
            return SupplierDeskJson.Arr(quote, "lines").Select(SupplierDeskJson.Obj).ToList();
        }

        /// <summary>
        /// A new line gets a fresh id, quantity "1", the unit from the item's offer profile or the
        /// piece text, and the sale price when it is above zero, otherwise a blank price.
        /// </summary>
        private Dictionary<string, object> NewLine(ImsItem item, Dictionary<int, InventoryOfferProfile> units)
        {
            InventoryOfferProfile profile;
            string unit = units != null && units.TryGetValue(item.Id, out profile) && !string.IsNullOrWhiteSpace(profile.Unit) ? profile.Unit : T("unitPiece");
            return new Dictionary<string, object>
            {
                { "lineId", Guid.NewGuid().ToString("N") },
                { "itemId", item.Id },
                { "brand", item.Brand },
                { "reference", item.Number },
                { "description", item.Name },
                { "quantity", "1" },
                { "unit", unit },
                { "unitPrice", item.SalePrice > 0 ? Plain(item.SalePrice) : "" },
                { "offers", new List<object>() }
            };
        }

        private ImsItem ItemOf(Dictionary<string, object> line)
        {
            int id;
            ImsItem item;
            // The id must be plain digits and the item's brand and number must still match the
            // line, so a line from a draft whose item was renamed, or from another store, is no
            // longer linked to an item.
            return int.TryParse(Txt(line, "itemId"), NumberStyles.None, CultureInfo.InvariantCulture, out id) && ims.Items.TryGetValue(id, out item) && Same(item.Brand, Txt(line, "brand")) && Same(item.Number, Txt(line, "reference")) ? item : null;
        }

        private decimal StockOf(ImsItem item)
        {
            return warehouse == "" ? item.Qty : ims.WarehouseQuantity(item.Id, warehouse);
        }

        // A missing, unreadable or out-of-range rate counts as zero.
        private decimal TaxRate()
        {
            string value;
            // For example, a setting of "19 %" is trimmed of the percent sign and read as 19; a
            // value of 150 is out of range and counts as zero.
            if (!ims.Settings.TryGetValue("tva", out value)) return 0;
            try
            {
                decimal rate = ImsStore.ParseNumber((value ?? "").Trim().TrimEnd('%').Trim());
                return rate >= 0 && rate <= 100 ? rate : 0;
            }
            catch (Exception) { return 0; }
        }

        private void FillRequested()
        {
            // Guard runs before anything is shown, so a refused store never fills the grid.
            Guard();
            scope.Text = F("qScope", Txt(quote, "currency"), warehouse == "" ? WarehouseText.T("whAll") : ims.WarehouseName(warehouse));
            filling = true;
            try
            {
                // active is cleared so the rows about to be removed are not stored back into the
                // quote.
                active = "";
                requested.Rows.Clear();
                foreach (var line in Lines())
                {
                    DataGridViewRow row = requested.Rows[requested.Rows.Add()];
                    row.Tag = line;
                    ImsItem item = ItemOf(line);
                    row.Cells["reference"].Value = Txt(line, "reference");
                    row.Cells["brand"].Value = Txt(line, "brand");
                    row.Cells["description"].Value = Txt(line, "description");
                    row.Cells["stock"].Value = item == null ? "" : Amount(StockOf(item));
                    row.Cells["quantity"].Value = Txt(line, "quantity");
                    row.Cells["unit"].Value = Txt(line, "unit");
                    row.Cells["unitPrice"].Value = Txt(line, "unitPrice");
                    ShowRow(row);
                }
                // The customer box is written only when its text differs, so the quote's value
                // wins without a needless change event.
                if (customer.Text != Txt(quote, "customer")) customer.Text = Txt(quote, "customer");
                if (requested.Rows.Count > 0)
                    try { requested.CurrentCell = requested.Rows[0].Cells["quantity"]; }
                    catch (Exception) { }
            }
            finally { filling = false; }
            // ShowActive and ShowTotals run after filling is cleared, since both depend on it
            // being false.
            ShowActive();
            ShowTotals();
        }

        private void ShowRow(DataGridViewRow row)
        {
            var line = SupplierDeskJson.Obj(row.Tag);
            ImsItem item = ItemOf(line);
            decimal quantity;
            decimal price = 0;
            string unitPrice = Cell(row, "unitPrice");
            bool quantityKnown = Number(Cell(row, "quantity"), out quantity) && quantity > 0;
            bool priceKnown = Number(unitPrice, out price) && price >= 0;

            // For example, with 5 in stock a quantity of 7 is marked Over and a quantity of 0 is
            // marked Wrong; a line without a linked item is never marked Over.
            Flag(row.Cells["quantity"], quantityKnown ? (item != null && quantity > StockOf(item) ? Over : Color.Empty) : Wrong);
            // A blank price is allowed and not marked; only a filled-in price that cannot be used
            // is.
            Flag(row.Cells["unitPrice"], unitPrice != "" && !priceKnown ? Wrong : Color.Empty);

            int offerCount = SupplierDeskJson.Arr(line, "offers").Count;
            // The previous value is restored at the end, because ShowRow can run inside another
            // handler that already set computing.
            bool was = computing;
            computing = true;
            // A line whose quantity or price cannot be read, or whose total
            // overflows, shows no total.
            string total = "";
            // The price goes through ImsStore.R2 before the multiplication, the same way
            // ShowTotals and CreateQuotation build their lines.
            if (quantityKnown && priceKnown)
                try { total = Money(ImsStore.R2(quantity * ImsStore.R2(price))); }
                catch (OverflowException) { }
            try
            {
                row.Cells["lineTotal"].Value = total;
                row.Cells["optionCount"].Value = offerCount == 0 ? "" : offerCount.ToString(CultureInfo.InvariantCulture);
            }
            finally { computing = was; }
        }

        // The wording of a problem in a quantity or price cell.
        private string CellProblem(DataGridViewRow row, string column)
        {
            var line = SupplierDeskJson.Obj(row.Tag);
            string name = LineName(line);
            string text = Cell(row, column);
            if (column != "quantity" && column != "unitPrice") return "";
            if (text != "")
                try { ImsStore.ParseNumber(text); }
                catch (Exception error)
                {
                    // When the parse error is the ambiguity message for this text, it is shown
                    // alone; any other parse error gets the number hint added.
                    return error.Message == L.F("imsErrAmbiguous", text) ? error.Message : error.Message + " " + T("sNumber");
                }
            // Reached only when the text parsed, so this separates a readable but oversized number
            // from an unreadable one.
            if (TooLong(text)) return F("sDigits", name);
            if (column == "unitPrice")
            {
                decimal price;
                return text != "" && Number(text, out price) && price < 0 ? F("sPrice", name) : "";
            }
            decimal quantity;
            ImsItem item = ItemOf(line);
            // A quantity that is unreadable, zero or negative is reported first; a readable one
            // above the linked item's stock is reported with the stock amount.
            return !Number(text, out quantity) || quantity <= 0 ? F("sQuantity", name)
                 : item != null && quantity > StockOf(item) ? F("sOverStock", name, Amount(StockOf(item)))
                 : "";
        }

        private void ShowTotals()
        {
            // Only rows with a readable quantity above zero and a readable non-negative price
            // count; other rows are left out of the totals without a message.
            var docLines = new List<ImsLine>();
            foreach (DataGridViewRow row in requested.Rows)
            {
                decimal quantity, price;
                if (Number(Cell(row, "quantity"), out quantity) && quantity > 0 && Number(Cell(row, "unitPrice"), out price) && price >= 0)
                    docLines.Add(new ImsLine { Qty = quantity, Price = ImsStore.R2(price) });
            }
            ImsDoc doc = Figures(docLines);
            int count = requested.Rows.Count;
            Totals = doc;
            // A total that no longer fits leaves the figures empty.
            subtotalKey.Text = count == 1 ? T("qSubtotalOne") : F("qSubtotal", count);
            // The rate is shown with at most two decimals in the current culture.
            taxKey.Text = F("qTax", TaxRate().ToString("0.##", CultureInfo.CurrentCulture));
            if (doc == null)
            {
                subtotalValue.Text = taxValue.Text = totalValue.Text = stampValue.Text = netValue.Text = "";
                stampKey.Visible = stampValue.Visible = netKey.Visible = netValue.Visible = false;
                Say(T("sTotalTooLarge"));
            }
            else
            {
                string ccy = CurrencyLedger.DocumentCurrency(ims, doc);
                // The stamp and net rows show only when the document has a Timbre above zero; the
                // total is bold only without them, and the net is always bold.
                bool stamped = doc.Timbre > 0;
                subtotalValue.Text = Money(doc.Ht);
                taxValue.Text = Money(doc.Tva);
                totalValue.Text = Money(doc.Ttc) + " " + ccy;
                stampValue.Text = Money(doc.Timbre);
                netValue.Text = Money(doc.Net) + " " + ccy;
                stampKey.Visible = stampValue.Visible = netKey.Visible = netValue.Visible = stamped;
                totalKey.Font = totalValue.Font = stamped ? Font : bold;
                netKey.Font = netValue.Font = bold;
            }

            // The note about offers not added appears once any line has an offer, and the option
            // bar is refitted for its height.
            bool any = Lines().Any(l => SupplierDeskJson.Arr(l, "offers").Count > 0);
            if (any != notAddedShown || notAdded.Visible != any) { notAddedShown = any; notAdded.Visible = any; FitBars(); }
            // New totals and line figures can change the content widths, so the grid and the side
            // column are fitted again.
            FitColumns(requested);
            FitHeadings(requested);
            FitSide();
        }

        // A cash quotation built from the lines; null when its totals overflow.
        private ImsDoc Figures(IEnumerable<ImsLine> lines)
        {
            // Always a cash quotation at the store's rate, matching the document the totals are
            // meant to preview.
            var doc = new ImsDoc { Type = "QUO", Payment = "CASH", TvaRate = TaxRate() };
            doc.Lines.AddRange(lines);
            try
            {
                // An overflow while applying the stamp is passed on so the whole result becomes
                // null; any other failure only leaves the document without a stamp.
                try { ims.ApplyStamp(doc); }
                catch (OverflowException) { throw; }
                catch (Exception) { doc.Timbre = 0; }
                Sum(doc);
                return doc;
            }
            catch (OverflowException) { return null; }
        }

        // Adding the figures up throws when they no longer fit a decimal.
        private static decimal Sum(ImsDoc doc)
        {
            return doc.Ht + doc.Tva + doc.Ttc + doc.Net;
        }

        private void CaptureQuote()
        {
            // The options grid is stored first so the loop below mirrors figures into offers that
            // are up to date.
            StoreActive();
            // A pending edit is ended so the cells read below hold what the user typed.
            requested.EndEdit();
            foreach (DataGridViewRow row in requested.Rows)
            {
                var line = SupplierDeskJson.Obj(row.Tag);
                line["unit"] = Cell(row, "unit");
                line["quantity"] = Cell(row, "quantity");
                line["unitPrice"] = Cell(row, "unitPrice");
                // Offers ticked as the line's own item take the line's unit, quantity, price and
                // stock availability.
                foreach (var offer in SupplierDeskJson.Arr(line, "offers").Select(SupplierDeskJson.Obj))
                    if (Ticked(offer)) Mirror(line, offer);
            }
            // Every action that reads the quote dictionary calls CaptureQuote first, so this
            // dictionary matches the screen.
            quote["customer"] = customer.Text.Trim();
        }

        private void StoreActive()
        {
            if (filling || active == "") return;
            options.EndEdit();
            var line = Lines().FirstOrDefault(l => Txt(l, "lineId") == active);
            if (line == null) return;
            var offers = new List<object>();
            // The offers list is rebuilt from the grid rows in their order, so a row removed from
            // the grid drops out of the line; each copy keeps the stored extra keys, such as
            // evidence, and takes the grid's values for the offer fields.
            foreach (DataGridViewRow row in options.Rows)
            {
                var stored = SupplierDeskJson.Obj(row.Tag);
                var offer = new Dictionary<string, object>(stored);
                foreach (string field in OfferFields)
                    offer[field] = Convert.ToString(row.Cells[field].Value);
                // An offer renamed by hand no longer matches the source recorded for it.
                if (Txt(offer, "manufacturer") != Txt(stored, "manufacturer") || Txt(offer, "offeredReference") != Txt(stored, "offeredReference"))
                {
                    offer.Remove("evidence");
                    offer.Remove("sourceOriginal");
                    offer.Remove("ownItem");
                }
                offers.Add(offer);
                // The row's tag is replaced by the new copy, so later comparisons read the values
                // just stored.
                row.Tag = offer;
            }
            line["offers"] = offers;
        }

        private void ShowActive()
        {
            filling = true;
            try
            {
                // The grid is reloaded from whichever line is current now, and active follows it;
                // with no current row both end empty.
                var line = Current();
                active = Txt(line, "lineId");
                options.Rows.Clear();
                foreach (object entry in SupplierDeskJson.Arr(line, "offers"))
                {
                    var offer = SupplierDeskJson.Obj(entry);
                    int index = options.Rows.Add(OfferFields.Select(k => (object)Txt(offer, k)).ToArray());
                    options.Rows[index].Tag = offer;
                }
                noOptions.Visible = options.Rows.Count == 0;
                options.Visible = !noOptions.Visible;
                optionsCaption.Text = active == "" ? T("qOptions") : F("qOptionsFor", Txt(line, "reference"));
                noOptions.Text = requested.Rows.Count == 0 ? T("sNoItems") : T("qNoOptions");
                // The current row is refreshed too, since its option count can change when offers
                // are added or removed.
                if (requested.CurrentRow != null) ShowRow(requested.CurrentRow);
                ShowOwn();
            }
            finally { filling = false; }
            // The fits and the button states run after filling is cleared so their own handlers
            // behave as for a real change.
            FitColumns(options);
            FitHeadings(options);
            ShowSource();
            ShowButtons();
        }

        // The side column is at least as wide as the create button and the totals
        // need, and otherwise takes up to 30% of the room.
        private void FitSide()
        {
            if (root == null || right == null || info == null || totals == null) return;
            int w = Font.Height;

            int rootRoom = root.ClientSize.Width - root.Padding.Horizontal;
            if (rootRoom <= 0) return;
            int reserved = right.Padding.Horizontal + SystemInformation.VerticalScrollBarWidth + 4;
            int needed = reserved + Math.Max(
                TextRenderer.MeasureText(create.Text, large).Width + 24, TotalsNeed());
            // For example, with a font height of 16 the cap is 288 pixels; with 1200 pixels of
            // room, 30% is 360, so the column gets 288, unless the button or the totals need more.
            int sideWidth = Math.Max(needed, Math.Min(w * 18, (int)(rootRoom * 0.30)));
            if ((int)root.ColumnStyles[1].Width != sideWidth) root.ColumnStyles[1].Width = sideWidth;
            // The same margin is taken off as in the constructor, so every side control is given
            // the width the column leaves inside.
            int inner = sideWidth - reserved;

            var fill = new Size(inner, 0);
            if (customer.Width != inner) customer.Width = inner;
            if (customerHint.MaximumSize != fill) customerHint.MaximumSize = fill;
            if (scope.MaximumSize != fill) scope.MaximumSize = fill;
            if (totals.MaximumSize != fill) { totals.MinimumSize = fill; totals.MaximumSize = fill; }
            if (create.Width != inner) create.Width = inner;
            if (createHint.MaximumSize != fill) createHint.MaximumSize = fill;
            FitRight();
        }

        private int TotalsNeed()
        {
            int key = 0;
            // The value column is at least as wide as a sample amount of 9,999,999.00 with the
            // currency code, in bold, so the column does not jump when figures grow.
            int value = TextRenderer.MeasureText(Money(9999999m) + " " + Txt(quote, "currency"), bold).Width;
            foreach (Label label in new[] { subtotalKey, taxKey, totalKey, stampKey, netKey })
                foreach (string word in (label.Text ?? "").Split(' '))
                    key = Math.Max(key, TextRenderer.MeasureText(word, label.Font).Width);
            foreach (Label label in new[] { subtotalValue, taxValue, totalValue, stampValue, netValue })
                value = Math.Max(value, TextRenderer.MeasureText(label.Text ?? "", label.Font).Width);
            // The 12 pixels leave a gap between the key and value columns.
            return key + value + 12;
        }

        // When the side column is short, the hints are hidden first, then the
        // create button shrinks to one line, then the captions move closer.
        private void FitRight()
        {
            if (right == null || info == null || sideBox == null || right.RowStyles.Count < 3) return;
            int available = right.ClientSize.Height - right.Padding.Vertical - create.Margin.Vertical;
            if (available <= 0) return;
            int w = Font.Height;
            int button2 = w * 2 + 14, button1 = w + 22;
            int notes = 0;
            foreach (Label note in new[] { customerHint, createHint })
                notes += note.GetPreferredSize(new Size(note.MaximumSize.Width, 0)).Height + note.Margin.Vertical;
            int gap = 12;
            // whole is the height with every optional part shown, adding back the hints and the
            // gap when the current level has removed them.
            int whole = info.PreferredSize.Height + (compact >= 1 ? notes : 0) + (compact >= 3 ? gap : 0);
            int level = 0;
            while (level < 3 && whole - (level >= 1 ? notes : 0) - (level >= 3 ? gap : 0) + (level >= 2 ? button1 : button2) > available) level++;
            if (level != compact)
            {
                compact = level;
                customerHint.Visible = createHint.Visible = level < 1;
                var header = new Padding(0, level >= 3 ? 2 : 8, 0, 3);
                forCaption.Margin = header;
                totalsCaption.Margin = header;
            }

            int need = compact >= 2 ? button1 : button2;
            if (create.Height != need) create.Height = need;
            // The side content gets its full height when it fits, otherwise what the create button
            // leaves, and sideBox scrolls the rest.
            int height = Math.Max(0, Math.Min(info.PreferredSize.Height, available - need));
            RowStyle row = right.RowStyles[0];
            if (row.SizeType != SizeType.Absolute || (int)row.Height != height)
            { row.SizeType = SizeType.Absolute; row.Height = height; }
        }

        // Laid out by FitBars instead of by the footer, which offers a panel the width
        // it is holding rather than the room a panel beside it leaves clear of close.
        private static FlowLayoutPanel Group(params Control[] items)
        {
            var group = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = true, Margin = new Padding(0), Padding = new Padding(0) };
            group.Controls.AddRange(items);
            return group;
        }

        private void ShowSource()
        {
            // Without a selected offer, the box shows the prompt to select one.
            if (options.CurrentRow == null || options.Rows.Count == 0) { source.Text = T("srcSelect"); return; }
            var offer = SupplierDeskJson.Obj(options.CurrentRow.Tag);
            var evidence = SupplierDeskJson.Arr(offer, "evidence");
            var parts = new List<string>();
            string original = Txt(offer, "sourceOriginal");
            if (original != "") parts.Add(T("srcOriginal") + ": " + original);
            // An offer with no evidence shows the manual text when it has no recorded original,
            // and the no-source text when it has one.
            if (evidence.Count == 0) parts.Add(T(original == "" ? "srcManual" : "srcNone"));
            // Each evidence entry becomes one block: its relation, its source, page and link when
            // present, its note lines and the unverified mark; blocks are separated by a blank
            // line.
            foreach (var entry in evidence)
            {
                var piece = SupplierDeskJson.Obj(entry);
                var lines = new List<string>();
                string source = ManufacturerText.SourceName(Txt(piece, "sourceId"), Txt(piece, "title"));
                lines.Add(T("srcRelation") + ": " + ManufacturerPickerForm.KindText(Txt(piece, "kind")));
                if (source != "") lines.Add(T("srcSource") + ": " + source);
                if (Txt(piece, "page") != "") lines.Add(T("srcPage") + ": " + Txt(piece, "page"));
                if (Txt(piece, "url") != "") lines.Add(Txt(piece, "url"));
                lines.AddRange(ManufacturerText.NoteLines(Txt(piece, "note")));
                if (string.Equals(Txt(piece, "candidate"), "true", StringComparison.OrdinalIgnoreCase)) lines.Add(T("mUnverified"));
                parts.Add(string.Join(Environment.NewLine, lines.ToArray()));
            }
            source.Text = string.Join(Environment.NewLine + Environment.NewLine, parts.ToArray());
        }

        private void Mirror(Dictionary<string, object> line, Dictionary<string, object> offer)
        {
            // Quantity and price are normalised so the offer reads the same figure as the line,
            // and availability follows the linked item's stock, or says to order when it has none.
            offer["unit"] = Txt(line, "unit").Trim();
            offer["quantity"] = Normal(Txt(line, "quantity"));
            offer["unitPrice"] = Normal(Txt(line, "unitPrice"));
            ImsItem item = ItemOf(line);
            decimal stock = item == null ? 0 : StockOf(item);
            offer["availability"] = stock > 0 ? F("avInStock", Amount(stock)) : T("avToOrder");
        }

        private static bool Ticked(Dictionary<string, object> offer)
        {
            // The comparison ignores case, so a stored true value matches whether it is kept as
            // text or as a boolean.
            return string.Equals(Txt(offer, "ownItem"), "true", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A ticked offer stops being the line's own as soon as its manufacturer or reference in
        /// the grid differs from the stored values, before StoreActive removes the tick.
        /// </summary>
        private static bool OwnRow(Dictionary<string, object> line, DataGridViewRow option)
        {
            var offer = SupplierDeskJson.Obj(option.Tag);
            if (!Ticked(offer)) return false;
            foreach (string column in new[] { "manufacturer", "offeredReference" })
                if ((Convert.ToString(option.Cells[column].Value) ?? "") != Txt(offer, column)) return false;
            return true;
        }

        /// <summary>
        /// Owned offers get the line's unit, quantity and price and are locked with the fixed
        /// colour; offers that are no longer owned are unlocked and lose the colour.
        /// </summary>
        private void ShowOwn()
        {
            if (requested.CurrentRow == null) return;
            var line = SupplierDeskJson.Obj(requested.CurrentRow.Tag);
            // filling is set so the cell writes here do not mark the offers as edited, and its old
            // value is restored for callers already filling.
            bool was = filling;
            filling = true;
            try
            {
                foreach (DataGridViewRow option in options.Rows)
                {
                    bool own = OwnRow(line, option);
                    foreach (string column in Mirrored)
                    {
                        DataGridViewCell cell = option.Cells[column];
                        if (own)
                        {
                            string value = column == "unit" ? Cell(requested.CurrentRow, "unit") : Normal(Cell(requested.CurrentRow, column));
                            if (Convert.ToString(cell.Value) != value) cell.Value = value;
                            if (!cell.ReadOnly) cell.ReadOnly = true;
                            Flag(cell, Fixed);
                        }
                        else if (cell.ReadOnly)
                        {
                            cell.ReadOnly = false;
                            Flag(cell, Color.Empty);
                        }
                    }
                }
            }
            finally { filling = was; }
        }

        private void ShowButtons()
        {
            RefreshAccess();
        }

        // Rights can change while the window is open, so they are checked again
        // on every timer tick.
        private void RefreshAccess()
        {
            try
            {
                Guard();
                // Writing needs a store that is not read-only and the sales write right; saving a
                // draft also needs the data write right, and exporting needs only the export
                // right.
                bool write = !ims.ReadOnly && EmployeeAccess.Has("sales.write");
                bool any = requested.Rows.Count > 0;
                // These controls are turned on every time, so they come back after a Guard failure
                // has disabled them.
                requested.Enabled = options.Enabled = customer.Enabled = open.Enabled = true;
                otherBrands.Enabled = addOption.Enabled = removeItem.Enabled = requested.CurrentRow != null;
                removeOption.Enabled = showSource.Enabled = options.Rows.Count > 0;
                create.Enabled = write && handOver != null && any;
                save.Enabled = write && EmployeeAccess.Has("data.write") && any;
                excel.Enabled = pdf.Enabled = any && EmployeeAccess.Has("data.export");
                if (blocked) { blocked = false; Say(""); }
            }
            catch (Exception error)
            {
                requested.Enabled = options.Enabled = customer.Enabled = false;
                otherBrands.Enabled = addOption.Enabled = removeItem.Enabled = removeOption.Enabled = showSource.Enabled = create.Enabled = save.Enabled = open.Enabled = excel.Enabled = pdf.Enabled = false;
                blocked = true;
                Say(error.Message);
            }
        }

        // ---- Closing into a quotation ------------------------------------------

        private void CreateQuotation()
        {
            Guard();
            EmployeeAccess.Require("sales.write");
            if (ims.ReadOnly) throw new InvalidOperationException(L.T("imsReadOnly"));
            if (handOver == null) return;
            // The quote is captured before the lines are read, so the figures just typed are the
            // ones checked.
            CaptureQuote();
            var lines = new List<InventoryQuoteLine>();
            foreach (DataGridViewRow row in requested.Rows)
            {
                var line = SupplierDeskJson.Obj(row.Tag);
                string name = LineName(line);
                ImsItem item = ItemOf(line);
                // Each line must still be linked to an item that is not archived; the cursor is
                // moved to the failing cell before the message is thrown.
                if (item == null || ims.IsItemArchived(item.Id))
                {
                    Point(row, "reference");
                    throw new InvalidOperationException(F(item == null ? "sGone" : "sArchived", name));
                }
                decimal quantity, price;
                if (!Number(Txt(line, "quantity"), out quantity) || quantity <= 0)
                {
                    Point(row, "quantity");
                    // An oversized figure gets the digits message, any other bad figure the
                    // quantity or price message.
                    throw new InvalidOperationException(F(TooLong(Txt(line, "quantity")) ? "sDigits" : "sQuantity", name));
                }
                if (!Number(Txt(line, "unitPrice"), out price) || price < 0)
                {
                    Point(row, "unitPrice");
                    throw new InvalidOperationException(F(TooLong(Txt(line, "unitPrice")) ? "sDigits" : "sPrice", name));
                }
                lines.Add(new InventoryQuoteLine { ItemId = item.Id, Quantity = quantity, UnitPrice = price });
            }
            if (lines.Count == 0) throw new InvalidOperationException(T("sNoItems"));
            // The totals are built as ShowTotals builds them, so a quotation whose totals overflow
            // is refused before it is handed over.
            if (Figures(lines.Select(l => new ImsLine { Qty = l.Quantity, Price = ImsStore.R2(l.UnitPrice) })) == null)
                throw new InvalidOperationException(T("sTotalTooLarge"));

            // A false answer keeps the quote and the form open, and dirty stays as it was.
            if (!handOver(Txt(quote, "customer"), lines))
            {
                Say(T("sKept"));
                return;
            }
            dirty = false;
            created = true;
            DialogResult = DialogResult.OK;
            Close();
        }

        private void Point(DataGridViewRow row, string column)
        {
            try { requested.CurrentCell = row.Cells[column]; } catch (Exception) { }
        }

        // An offer stands for the requested item when it is ticked as such, or when
        // both its manufacturer and its reference match the line.
        private static bool OwnPart(Dictionary<string, object> line, Dictionary<string, object> offer)
        {
            return string.Equals(Txt(offer, "ownItem"), "true", StringComparison.OrdinalIgnoreCase)
                || (Key(Txt(offer, "manufacturer")) == Key(Txt(line, "brand")) && Key(Txt(offer, "offeredReference")) == Key(Txt(line, "reference")) && Key(Txt(line, "reference")) != "");
        }

        private static int Choices(Dictionary<string, object> line, IEnumerable<object> offers)
        {
            var stored = offers.Select(SupplierDeskJson.Obj).ToList();
            // For example, a line with three offers, none standing for its item, has four choices,
            // because the stock item will take a row of its own.
            return stored.Count + (stored.Any(o => OwnPart(line, o)) ? 0 : 1);
        }

        private void RequireRoom(Dictionary<string, object> line, List<object> additions)
        {
            var planned = SupplierDeskJson.Arr(line, "offers").Concat(additions).ToList();
            string id = Txt(line, "lineId");
            // The stock line is part of the printed table, so a line only fits while
            // its own choices and the choices of every other line still go in.
            if (Choices(line, planned) > 16
                || Lines().Sum(l => Txt(l, "lineId") == id ? Choices(l, planned) : Choices(l, SupplierDeskJson.Arr(l, "offers")))
                    > 1000)
                throw new InvalidOperationException(T("sLimit"));
        }

        private void AddChoices()
        {
            Guard();
            CaptureQuote();
            Dictionary<string, object> request = Current();
            if (request.Count == 0) throw new InvalidOperationException(T("sSelectItem"));
            string lineId = Txt(request, "lineId"), brand = Txt(request, "brand"), reference = Txt(request, "reference");
            string name = LineName(request);
            var offers = SupplierDeskJson.Arr(request, "offers");
            // For example, a line with five offers and no own offer has six choices, leaving 10;
            // if the lines already hold 995 choices, the total cap leaves only 5.
            int room = Math.Min(16 - Choices(request, offers),
                1000 - Lines().Sum(l => Choices(l, SupplierDeskJson.Arr(l, "offers"))));
            if (room <= 0) throw new InvalidOperationException(T("sLimit"));
            ManufacturerCandidateSession catalog = catalogue == null ? null : catalogue(this);
            if (catalog == null) throw new OperationCanceledException();
            Guard();

            var additions = new List<object>();
            using (var picker = new ManufacturerPickerForm(catalog, false, reference, Font, Guard))
            {
                picker.SetInventoryContext(brand, reference);
                // The picker is told how many it may add and whether an offer already stands for
                // the line's own item.
                picker.SetRoom(room, offers.Select(SupplierDeskJson.Obj).Any(o => OwnPart(request, o)));
                // The choosing form starts from the item on this line rather than
                // from the catalogue's last-used brand.
                picker.SelectEquipmentBrand(brand);
                picker.BindRequestedReference(brand, reference);
                picker.Icon = Icon;
                Quiet.Place(picker, this);
                if (picker.ShowDialog(this) != DialogResult.OK) throw new OperationCanceledException();
                picker.RequireRequestedAnchor(brand, reference);
                foreach (var candidate in picker.SelectedCandidates)
                {
                    List<InventoryOfferStock> matches;
                    // A candidate the lookup rejects is treated as having no stock match.
                    try { matches = InventoryOfferLookup.Resolve(ims, candidate.Offered, warehouse); }
                    catch (ArgumentException) { matches = new List<InventoryOfferStock>(); }
                    // One match is used directly, several ask the user through the review form,
                    // and none leaves the offer without a stock link; cancelling the review skips
                    // only that candidate.
                    var stock = matches.Count == 1 ? matches[0] : null;
                    if (matches.Count > 1)
                    {
                        using (var review = new InventoryOfferReviewForm(ims, candidate.Offered, warehouse, Font, Guard))
                        {
                            review.SetInventoryContext();
                            review.Icon = Icon;
                            Quiet.Place(review, this);
                            if (review.ShowDialog(this) != DialogResult.OK) continue;
                            stock = review.SelectedStock;
                        }
                    }
                    // Guard runs again after each dialog, since rights can change while a dialog
                    // is open.
                    Guard();
                    additions.Add(Option(request, candidate, stock, matches));
                }
            }
            Guard();
            // The additions belong to the line that was current when the picker opened; if the
            // selection moved, nothing is added.
            if (Txt(Current(), "lineId") != lineId) throw new InvalidOperationException(T("sChanged"));
            if (additions.Count == 0) throw new OperationCanceledException();
            // The room is checked again with the real additions, since several dialogs ran after
            // it was first computed.
            RequireRoom(request, additions);
            var all = SupplierDeskJson.Arr(request, "offers");
            all.AddRange(additions);
            request["offers"] = all;
            dirty = true;
            ShowActive();
            ShowTotals();
            Say(F("sAdded", additions.Count, name));
        }

        private Dictionary<string, object> Option(Dictionary<string, object> line, ManufacturerCandidate choice, InventoryOfferStock stock, List<InventoryOfferStock> matches)
        {
            // Unit, quantity and currency from the line are passed to the projection, so the offer
            // starts in the line's terms.
            var option = ManufacturerOfferProjection.Create(choice, stock, Txt(line, "unit"), Normal(Txt(line, "quantity")), Txt(quote, "currency"));
            ImsItem article = null;
            if (stock != null) ims.Items.TryGetValue(stock.ItemId, out article);
            // Every figure the offer leaves open is taken from the line it answers,
            // so the person does not have to retype a unit, a quantity or a price.
            if (Txt(option, "unit").Trim() == "") option["unit"] = Txt(line, "unit");
            // The quantity is copied only when the units match; for example, a line in "pcs" fills
            // an offer in "Stück", but an offer in "kg" keeps a blank quantity.
            if (Txt(option, "quantity").Trim() == "" && SameUnit(Txt(option, "unit"), Txt(line, "unit")))
                option["quantity"] = Normal(Txt(line, "quantity"));
            if (Txt(option, "unitPrice") == "" && article != null && article.SalePrice > 0) option["unitPrice"] = Plain(article.SalePrice);
            // The chosen stock gives the availability; without one, the non-negative quantities of
            // every match are added up.
            decimal inStock = stock != null ? stock.Quantity : (matches ?? new List<InventoryOfferStock>()).Sum(m => Math.Max(0m, m.Quantity));
            option["availability"] = inStock > 0 ? F("avInStock", Amount(inStock)) : T("avToOrder");
            option["remarks"] = "";
            // The requested brand and number are recorded so ShowSource can show what the offer
            // was found for.
            option["sourceOriginal"] = (choice.Requested.Brand + " " + choice.Requested.DisplayNumber).Trim();
            // An offer that resolves to the line's own item is marked as such and
            // mirrors the line.
            ImsItem own = ItemOf(line);
            // An offer whose stock match is the line's own item is ticked and mirrored, so it
            // takes the line's figures.
            if (article != null && own != null && article.Id == own.Id) option["ownItem"] = true;
            if (Ticked(option)) Mirror(line, option);
            return option;
        }

        private void AddManual()
        {
            Guard();
            CaptureQuote();
            Dictionary<string, object> line = Current();
            if (line.Count == 0) throw new InvalidOperationException(T("sSelectItem"));
            // A blank offer starts with the line's unit and normalised quantity; everything else
            // is left for the user.
            var blank = new Dictionary<string, object>
            {
                { "offerId", Guid.NewGuid().ToString("N") },
                { "manufacturer", "" },
                { "offeredReference", "" },
                { "description", "" },
                { "unit", Txt(line, "unit") },
                { "quantity", Normal(Txt(line, "quantity")) },
                { "unitPrice", "" },
                { "availability", "" },
                { "leadTime", "" },
                { "remarks", "" }
            };
            // The room check runs before the offer is added, so a full line or quote is refused
            // without changing anything.
            RequireRoom(line, new List<object> { blank });
            var offers = SupplierDeskJson.Arr(line, "offers");
            offers.Add(blank);
            line["offers"] = offers;
            dirty = true;
            ShowActive();
            ShowTotals();
            // The new blank row gets the cursor.
            try { options.CurrentCell = options.Rows[options.Rows.Count - 1].Cells["manufacturer"]; if (Visible && options.CanFocus) options.Focus(); }
            catch (Exception) { }
            Say(T("sManual"));
        }

        private void RemoveItem()
        {
            Guard();
            DataGridViewRow row = requested.CurrentRow;
            if (row == null) throw new InvalidOperationException(T("sSelectItem"));
            requested.EndEdit();
            // active is cleared before the row goes, so the offers grid, still showing the removed
            // line, is not stored back.
            SupplierDeskJson.Arr(quote, "lines").Remove(row.Tag);
            active = "";
            requested.Rows.Remove(row);
            dirty = true;
            ShowActive();
            ShowTotals();
            Say(requested.Rows.Count == 0 ? T("sNoItems") : "");
        }

        private void RemoveOption()
        {
            Guard();
            if (options.CurrentRow == null) throw new InvalidOperationException(T("sSelectOption"));
            options.EndEdit();
            // StoreActive then rebuilds the line's offers from the remaining rows, which is what
            // drops the removed offer from the quote.
            options.Rows.Remove(options.CurrentRow);
            dirty = true;
            StoreActive();
            ShowActive();
            ShowTotals();
        }

        // ---- Exporting ---------------------------------------------------------

        private void Export(bool asPdf)
        {
            Guard();
            CaptureQuote();
            var data = ExportCopy();
            // The copy is checked before a folder is asked for.
            InventoryManufacturerQuoteExport.Check(ims, data);
            string folder = ChooseFolder == null ? null : ChooseFolder();
            if (string.IsNullOrEmpty(folder)) return;
            // The status line shows the name Write returns.
            Say(F("sSaved", InventoryManufacturerQuoteExport.Write(ims, folder, data, asPdf)));
        }

        // A copy of the quote for export: figures are normalised, ticked offers take
        // the line's figures, and the stock item gets a row of its own unless an
        // offer already stands for it.
        internal Dictionary<string, object> ExportCopy()
        {
            // Encoding and decoding give a separate copy, so the normalising below never changes
            // the quote on screen.
            var data = SupplierDeskJson.Decode(SupplierDeskJson.Encode(quote));
            foreach (var entry in SupplierDeskJson.Arr(data, "lines"))
            {
                var line = SupplierDeskJson.Obj(entry);
                string name = LineName(line);
                string unitPrice = Txt(line, "unitPrice").Trim();
                decimal quantity;
                // Every line needs a readable quantity above zero and a unit; the price may be
                // blank, and when present it must be a readable non-negative figure.
                if (!Number(Txt(line, "quantity"), out quantity) || quantity <= 0)
                    throw new InvalidOperationException(F(TooLong(Txt(line, "quantity")) ? "sDigits" : "sQuantity", name));
                if (Txt(line, "unit").Trim() == "") throw new InvalidOperationException(F("sUnit", name));
                if (unitPrice != "")
                {
                    decimal price;
                    if (!Number(unitPrice, out price) || price < 0)
                        throw new InvalidOperationException(F(TooLong(unitPrice) ? "sDigits" : "sPrice", name));
                    unitPrice = Plain(price);
                }
                line["quantity"] = Plain(quantity);
                var choices = SupplierDeskJson.Arr(line, "offers").Select(SupplierDeskJson.Obj).ToList();
                var rows = new List<object>();
                ImsItem stocked = ItemOf(line);
                decimal inHand = stocked == null ? 0 : StockOf(stocked);
                // The same availability text is used for ticked offers and for the stock item row.
                string stocked_availability = inHand > 0 ? F("avInStock", Amount(inHand)) : T("avToOrder");
                // Ticked offers take the line's figures before the loop below checks every offer.
                foreach (var choice in choices.Where(Ticked))
                {
                    choice["unit"] = Txt(line, "unit").Trim();
                    choice["quantity"] = Plain(quantity);
                    choice["unitPrice"] = unitPrice;
                    choice["availability"] = stocked_availability;
                }
                foreach (var choice in choices)
                {
                    // Any offer figure that is readable but too long stops the export for the
                    // whole line; other figures are normalised, and unreadable ones are kept as
                    // typed.
                    if (TooLong(Txt(choice, "quantity")) || TooLong(Txt(choice, "unitPrice")))
                        throw new InvalidOperationException(F("sDigits", name));
                    choice["quantity"] = Normal(Txt(choice, "quantity"));
                    choice["unitPrice"] = Normal(Txt(choice, "unitPrice"));
                }
                // The stock item row is added first and only when no offer stands for the item,
                // which is why Choices counts one more for such lines.
                if (!choices.Any(o => OwnPart(line, o)))
                {
                    rows.Add(new Dictionary<string, object>
                    {
                        { "offerId", "stock-item" }, { "manufacturer", Txt(line, "brand") }, { "offeredReference", Txt(line, "reference") },
                        { "description", Txt(line, "description") }, { "unit", Txt(line, "unit").Trim() }, { "quantity", Plain(quantity) },
                        { "unitPrice", unitPrice }, { "availability", stocked_availability }, { "leadTime", "" }, { "remarks", "" },
                        { "evidence", new List<object>() }
                    });
                }
                foreach (var choice in choices) rows.Add(choice);
                line["offers"] = rows;
            }
            return data;
        }

        // ---- Drafts ------------------------------------------------------------

        private void SaveDraft()
        {
            Guard();
            EmployeeAccess.Require("sales.write");
            EmployeeAccess.Require("data.write");
            if (ims.ReadOnly) throw new InvalidOperationException(L.T("imsReadOnly"));
            CaptureQuote();
            if (Lines().Count == 0) throw new InvalidOperationException(T("sNoItems"));
            // The name is made once per draft, from the local time and eight characters of a new
            // id, so later saves overwrite the same file.
            if (localName == "") localName = "warehouse-quote-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            new SupplierDeskStore(ims).Save(localName, quote);
            dirty = false;
            Say(T("sDraftSaved"));
        }

        private void OpenDraft()
        {
            Guard();
            // Asks only when there are unsaved changes; a no answer or a cancelled file choice
            // leaves the quote as it is.
            if (dirty && Quiet.Box(this, T("qAskReplace"), "Bluefinch Tools", MessageBoxButtons.YesNo, MessageBoxIcon.Question, DialogResult.Yes) != DialogResult.Yes) return;
            string path = ChooseDraft == null ? null : ChooseDraft();
            if (string.IsNullOrEmpty(path)) return;
            LoadDraft(path);
        }

        internal void LoadDraft(string path)
        {
            Guard();
            FileInfo file = new FileInfo(path);
            // Missing files and files over 2 MiB are refused before anything is read.
            if (!file.Exists || file.Length > 2 * 1024 * 1024) throw new InvalidDataException(T("sNotDraft"));
            Dictionary<string, object> data;
            try { data = SupplierDeskJson.Decode(File.ReadAllText(path)); }
            catch (FormatException) { throw new InvalidDataException(T("sNotDraft")); }
            // Only a schema version of "2" with a list of lines counts as a draft.
            if (Txt(data, "schemaVersion") != "2" || !data.ContainsKey("lines") || !(data["lines"] is List<object>))
                throw new InvalidDataException(T("sNotDraft"));
            Guard();
            Adopt(data);
            string candidate = Path.GetFileNameWithoutExtension(path);
            // A draft keeps its file name only when it lies in the drafts folder, so
            // saving never overwrites a file somewhere else.
            string inside = Path.GetFullPath(Path.GetDirectoryName(Path.GetFullPath(path))).TrimEnd('\\', '/');
            string desk = Path.GetFullPath(new SupplierDeskStore(ims).Folder).TrimEnd('\\', '/');
            // The name must be "warehouse-quote-" followed by 1 to 80 letters, digits, underscores
            // or hyphens; a draft opened from any other folder gets no name, so its next save
            // makes a new file.
            localName = string.Equals(inside, desk, StringComparison.OrdinalIgnoreCase) && Regex.IsMatch(candidate, "^warehouse-quote-[A-Za-z0-9_-]{1,80}$") ? candidate : "";
            // The quote is replaced only after every check and the adoption have passed, so a
            // refused file leaves the current quote untouched.
            quote = data;
            FillRequested();
            dirty = false;
            Say(T("sDraftOpened"));
        }

        // A draft takes this store's currency; its lines are linked again to the
        // items here, and its prices are cleared when the currency differs.
        private void Adopt(Dictionary<string, object> data)
        {
            string currency = CurrencyLedger.BaseCurrency(ims);
            bool same = Txt(data, "currency") == currency;
            data["currency"] = currency;
            data["customer"] = Txt(data, "customer");
            var lines = new List<object>();
            foreach (object entry in SupplierDeskJson.Arr(data, "lines"))
            {
                // Entries that are not objects are dropped, a line without an id gets a new one,
                // and its text fields are stored as text.
                var line = entry as Dictionary<string, object>;
                if (line == null) continue;
                if (Txt(line, "lineId") == "") line["lineId"] = Guid.NewGuid().ToString("N");
                foreach (string key in new[] { "brand", "reference", "description", "quantity", "unit", "unitPrice" })
                    line[key] = Txt(line, key);
                // An unlinked line is linked again only when exactly one item that is not archived
                // matches its brand and reference; otherwise any old item id is removed.
                if (ItemOf(line) == null)
                {
                    var matches = ims.Items.Values.Where(i => Same(i.Brand, Txt(line, "brand")) && Same(i.Number, Txt(line, "reference")) && !ims.IsItemArchived(i.Id)).ToList();
                    if (matches.Count == 1) line["itemId"] = matches[0].Id; else line.Remove("itemId");
                }
                if (!same) line["unitPrice"] = "";
                var choices = new List<object>();
                foreach (object raw in SupplierDeskJson.Arr(line, "offers"))
                {
                    var offer = raw as Dictionary<string, object>;
                    if (offer == null) continue;
                    // Offers that are not objects are dropped, and an offer without an id gets a
                    // new one.
                    if (Txt(offer, "offerId") == "") offer["offerId"] = Guid.NewGuid().ToString("N");
                    if (!same) offer["unitPrice"] = "";
                    choices.Add(offer);
                }
                line["offers"] = choices;
                lines.Add(line);
            }
            data["lines"] = lines;
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
            // No question is asked when closing is already cancelled, after a hand-over, after a
            // yes, or with no unsaved changes.
            if (e.Cancel || created || confirmed || !dirty) return;
            // Only closing by the user, or with no reason given, asks; other close reasons close
            // without asking.
            if (e.CloseReason != CloseReason.UserClosing && e.CloseReason != CloseReason.None) return;
            // A yes sets confirmed, so a second closing event does not ask again; a no cancels the
            // close.
            if (Quiet.Box(this, T("qAskClose"), "Bluefinch Tools", MessageBoxButtons.YesNo, MessageBoxIcon.Question, DialogResult.Yes) == DialogResult.Yes)
                confirmed = true;
            else
                e.Cancel = true;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The timer is disposed first so no tick runs against controls being disposed.
                timer.Dispose();
                // The heading fonts are detached from the grids before they are disposed.
                foreach (var grid in new[] { requested, options }) grid.ColumnHeadersDefaultCellStyle.Font = null;
                foreach (Font f in headingFonts.Values) f.Dispose();
                bold.Dispose();
                large.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
