/*
 * Resolves a validated catalog reference to the exact stock items that match it, and shows the
 * reviewed unit, currency and selling price that decide whether each item can be quoted.
 * InventoryOfferLookup.Resolve checks access, finds the matching items and reads saved review
 * profiles through InventoryOfferProfiles.Load. It then builds one row per item, listing every
 * check the item fails. Profiles live in a tab-separated file; Save records the sale price at the
 * moment of review, so a later price change sends the item back to review.
 * InventoryOfferReviewForm fills its grid from Resolve and writes profiles through Save. When the
 * user picks an item, it resolves the reference again so the caller gets current figures.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ValroLor {
/// <summary>A resolved stock item for an offered catalog reference.</summary>
public sealed class InventoryOfferStock {
    public int ItemId;
    public string Brand = "";
    public string Number = "";
    public string Name = "";
    public decimal Quantity;
    public string Unit = "";
    public string Currency = "";
    /// <summary>
    /// Stays null unless the item has a profile that passes every currency and price check in
    /// Resolve.
    /// </summary>
    public decimal? UnitPrice;
    /// <summary>
    /// True only when a reviewed price exists and the quantity in the chosen warehouse scope is
    /// above zero.
    /// </summary>
    public bool QuoteReady;
    public bool Ambiguous;
    /// <summary>
    /// Issue sentences joined by spaces; IssueText swaps each exact sentence for its localized
    /// text.
    /// </summary>
    public string Issue = "";
}

/// <summary>Resolves exact catalog stock and review status.</summary>
public static class InventoryOfferLookup {
    /// <summary>
    /// A stored item whose brand or number cannot be canonicalized throws ArgumentException, which
    /// is treated here as no match so one bad item does not abort the whole lookup.
    /// </summary>
    private static bool Exact(ImsItem item, string brand, string key) {
        try { return BrandCatalogRules.CanonicalBrand(item.Brand) == brand && BrandCatalogRules.NumberKey(brand, item.Number) == key; }
        catch (ArgumentException) { return false; }
    }

    /// <summary>
    /// An empty or null warehouseId means all warehouses. Rows come back in ascending item id order
    /// and can be empty when nothing matches.
    /// </summary>
    public static List<InventoryOfferStock> Resolve(ImsStore ims, CatalogPart part, string warehouseId) {
        InventoryOfferProfiles.RequireRead(ims);
        if (part == null) throw new ArgumentNullException("part");
        string brand = BrandCatalogRules.CanonicalBrand(part.Brand);
        string key = BrandCatalogRules.NumberKey(brand, part.DisplayNumber);
        // When CanonicalStockKey yields a key, it replaces the brand/number key and matching goes
        // through MatchesStock instead of Exact.
        string boschKey = BoschCatalog.CanonicalStockKey(part);
        if (boschKey != null) key = boschKey;
        // Without that key, the part must be validated and its key computable. A stored NumberKey
        // or Id must also equal the values recomputed from brand and display number, so a stale or
        // edited identity is rejected.
        if (boschKey == null && (part.UnvalidatedNumber || key == null ||
            ((!String.IsNullOrEmpty(part.NumberKey) && part.NumberKey != key) || (!String.IsNullOrEmpty(part.Id) && part.Id != BrandCatalogRules.IdFor(brand, part.DisplayNumber)))))
            throw new ArgumentException("Select a validated full brand and reference identity.", "part");
        warehouseId = (warehouseId ?? "").Trim();
        // Warehouse ids are trimmed before the lookup, so " W1 " matches an existing warehouse
        // "W1".
        if (warehouseId != "" && !ims.Warehouses().Any(w => w.Id == warehouseId)) throw new ArgumentException("Select an existing warehouse or explicit all warehouses.", "warehouseId");
        Dictionary<int, InventoryOfferProfile> profiles = InventoryOfferProfiles.Load(ims);
        List<ImsItem> matches = boschKey == null
            ? ims.Items.Values.Where(item => Exact(item, brand, key)).OrderBy(item => item.Id).ToList()
            : ims.Items.Values.Where(item => BoschCatalog.MatchesStock(item, boschKey)).OrderBy(item => item.Id).ToList();
        List<InventoryOfferStock> rows = new List<InventoryOfferStock>();
        foreach (ImsItem item in matches) {
            InventoryOfferStock row = new InventoryOfferStock {
                ItemId = item.Id, Brand = brand, Number = item.Number, Name = item.Name,
                Quantity = warehouseId == "" ? item.Qty : ims.WarehouseQuantity(item.Id, warehouseId), Ambiguous = matches.Count > 1
            };
            List<string> issues = new List<string>();
            InventoryOfferProfile profile;
            // The checks form an else-if chain, so at most one price issue is added. For example,
            // with a confirmed price of 12.50 and a current sale price of 13.00, only "Selling
            // price changed" is added and UnitPrice stays null.
            if (!profiles.TryGetValue(item.Id, out profile)) issues.Add("Review stock unit and selling-price currency.");
            else {
                row.Unit = profile.Unit; row.Currency = profile.Currency;
                if (!CurrencyLedger.Confirmed(ims) || profile.Currency != CurrencyLedger.BaseCurrency(ims)) issues.Add("Review confirmed stock base currency.");
                else if (item.SalePrice != profile.ConfirmedPrice) issues.Add("Selling price changed; review the current price.");
                else if (item.SalePrice < 0m) issues.Add("Review a nonnegative selling price.");
                else if (item.SalePrice == 0m && !profile.ZeroPriceConfirmed) issues.Add("Zero selling price is unknown until explicitly confirmed.");
                else row.UnitPrice = item.SalePrice;
            }
            // The stock check runs whether or not the price passed, so a row can carry both a
            // price issue and a stock issue.
            if (row.Quantity <= 0m) issues.Add("No stock in the selected warehouse scope.");
            row.QuoteReady = row.UnitPrice.HasValue && row.Quantity > 0m;
            if (matches.Count > 1) issues.Add("Multiple exact stock items; select an explicit item.");
            row.Issue = String.Join(" ", issues);
            rows.Add(row);
        }
        // Access and the loaded state are checked again after the work, so rows are not returned
        // if permission was lost or the store unloaded during the lookup.
        InventoryOfferProfiles.RequireRead(ims);
        return rows;
    }
}

/// <summary>Required unit and explicitly confirmed selling price for an item.</summary>
public sealed class InventoryOfferProfile {
    public int ItemId;
    public string Unit = "";
    public string Currency = "";
    public bool ZeroPriceConfirmed;
    /// <summary>
    /// The sale price captured when the profile was saved; Resolve compares it with the item's
    /// current price.
    /// </summary>
    public decimal ConfirmedPrice;
}
public static class InventoryOfferProfiles {
    /// <summary>
    /// Stored through ims.P and ims.WriteAll. Each line after the header holds five tab-separated
    /// fields in the order of Header.
    /// </summary>
    internal const string FileName = "inventory-offer-profiles.tsv";
    internal const string Header = "item_id\tunit\tcurrency\tzero_price_confirmed\tconfirmed_price";
    /// <summary>
    /// Every read path calls this before and after touching the store; it checks plan and employee
    /// permissions first, then that the store exists and is loaded.
    /// </summary>
    internal static void RequireRead(ImsStore ims) {
        PlanAccess.Require("stock"); EmployeeAccess.Require("data.read"); EmployeeAccess.Require("stock.read");
        if (ims == null) throw new ArgumentNullException("ims");
        if (!ims.Loaded) throw new InvalidOperationException(L.T("imsNotLoaded"));
    }
    /// <summary>
    /// Tabs are control characters, so a valid unit can never break the tab-separated layout.
    /// Surrounding whitespace is rejected rather than trimmed.
    /// </summary>
    private static bool ValidUnit(string unit) { return !String.IsNullOrWhiteSpace(unit) && unit.Length <= 80 && !unit.Any(char.IsControl) && unit == unit.Trim(); }
    public static Dictionary<int, InventoryOfferProfile> Load(ImsStore ims) {
        RequireRead(ims); Dictionary<int, InventoryOfferProfile> profiles = new Dictionary<int, InventoryOfferProfile>();
        // A missing file means no item has been reviewed yet, so an empty dictionary is returned.
        string path = ims.P(FileName); if (!File.Exists(path)) return profiles;
        // The encoding throws on invalid UTF-8 bytes instead of substituting characters.
        using (StreamReader reader = new StreamReader(path, new UTF8Encoding(false, true))) {
            if (reader.ReadLine() != Header) throw new InvalidDataException("Invalid inventory offer review header.");
            string line;
            while ((line = reader.ReadLine()) != null) {
                // Blank lines are skipped, but any other malformed line fails the whole load.
                if (line == "") continue;
                string[] parts = line.Split('\t');
                int itemId;
                decimal price;
                // A row such as "17\tpcs\tEUR\t0\t12.50" is accepted. A repeated id, a sign or
                // spaces in the id, a lowercase currency, a flag other than 0 or 1, a negative
                // price, or flag 1 with a price other than 0 throws. The price style allows only
                // digits and a decimal point, so "1,200.00" or "-3" is rejected.
                if (parts.Length != 5 || !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out itemId) || itemId < 1 || profiles.ContainsKey(itemId)
                    || !ValidUnit(parts[1]) || !Regex.IsMatch(parts[2], "^[A-Z]{3}$") || (parts[3] != "0" && parts[3] != "1")
                    || !decimal.TryParse(parts[4], NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out price) || price < 0m || (parts[3] == "1" && price != 0m))
                    throw new InvalidDataException("Invalid inventory offer review row.");
                profiles.Add(itemId, new InventoryOfferProfile { ItemId = itemId, Unit = parts[1], Currency = parts[2], ZeroPriceConfirmed = parts[3] == "1", ConfirmedPrice = price });
            }
        }
        RequireRead(ims); return profiles;
    }
    /// <summary>
    /// Replaces any existing profile for the item with a new one that captures the item's current
    /// sale price, then rewrites the whole file.
    /// </summary>
    public static void Save(ImsStore ims, int itemId, string unit, string currency, bool confirmZero) {
        // The unit is trimmed before validation, so " pcs " is stored as "pcs". The currency is
        // normalized by CurrencyLedger.Code before it is compared.
        RequireRead(ims); EmployeeAccess.Require("stock.write"); ims.Guard(); unit = (unit ?? "").Trim(); currency = CurrencyLedger.Code(currency);
        ImsItem item;
        if (!ims.Items.TryGetValue(itemId, out item)) throw new ArgumentException("Select an existing stock item.", "itemId");
        if (!ValidUnit(unit)) throw new ArgumentException("Review an explicit stock unit of up to 80 characters.", "unit");
        if (!CurrencyLedger.Confirmed(ims) || !Regex.IsMatch(currency, "^[A-Z]{3}$") || currency != CurrencyLedger.BaseCurrency(ims))
            throw new InvalidOperationException("Confirm the stock base currency and review the matching offer currency.");
        if (item.SalePrice < 0m) throw new InvalidOperationException("A selling price cannot be negative.");
        // Zero can only be confirmed while the current price really is zero; this mirrors Load's
        // rule that flag 1 requires price 0.
        if (confirmZero && item.SalePrice != 0m) throw new InvalidOperationException("Confirm zero only for a current zero selling price.");
        // Profiles are reloaded from the file just before writing, so other items' entries are
        // kept and an unreadable file stops the save.
        Dictionary<int, InventoryOfferProfile> profiles = Load(ims);
        profiles[itemId] = new InventoryOfferProfile { ItemId = itemId, Unit = unit, Currency = currency, ZeroPriceConfirmed = confirmZero, ConfirmedPrice = item.SalePrice };
        // Write permission is checked again just before the file is written.
        EmployeeAccess.Require("stock.write"); ims.EnsureFree(FileName);
        // Rows are written in item id order with invariant formatting, so decimals use a point as
        // Load expects.
        ims.WriteAll(FileName, Header, profiles.Values.OrderBy(p => p.ItemId).Select(p => String.Join("\t", new[] {
            p.ItemId.ToString(CultureInfo.InvariantCulture), p.Unit, p.Currency, p.ZeroPriceConfirmed ? "1" : "0", p.ConfirmedPrice.ToString(CultureInfo.InvariantCulture)
        })));
    }
}

/// <summary>Manual, exact verification for observed stock offers.</summary>
internal sealed class InventoryOfferReviewForm : Form {
    /// <summary>
    /// require is an optional extra check from the caller; Guard runs it after the read checks.
    /// </summary>
    private readonly ImsStore ims; private readonly CatalogPart part; private readonly string warehouse; private readonly Action require;
    private readonly DataGridView stock = ManufacturerPickerForm.Grid("manufacturer-stock-choices");
    private readonly TextBox unit = new TextBox { Width = 120, MaxLength = 80 };
    private readonly TextBox currency = new TextBox { Width = 70, MaxLength = 3, CharacterCasing = CharacterCasing.Upper };
    private readonly CheckBox zero = new CheckBox { AutoSize = true, Text = ManufacturerText.T("rvZero"), UseMnemonic = false };
    private readonly Label status = TextAccessController.Content(new Label { AutoSize = true, MaximumSize = new Size(1100, 0), UseMnemonic = false });
    private readonly Label sellingPrice = TextAccessController.Content(new Label { AutoSize = true, UseMnemonic = false });
    private readonly Button review = new Button { AutoSize = true, Text = ManufacturerText.T("rvSave"), UseMnemonic = false };
    /// <summary>
    /// Every 500 ms the tick checks access again and enables or disables the form's controls to
    /// match.
    /// </summary>
    private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 500 };
    /// <summary>
    /// Null after the blank choice; after Use, the row freshly returned by Resolve for the chosen
    /// item.
    /// </summary>
    internal InventoryOfferStock SelectedStock { get; private set; }
    internal InventoryOfferReviewForm(ImsStore store, CatalogPart reference, string warehouseId, Font font, Action guard) {
        ims = store; part = reference; warehouse = warehouseId ?? ""; require = guard;
        this.Font = font; Text = ManufacturerText.T("stock"); Size = new Size(1180, 620); MinimumSize = new Size(900, 480);
        AutoScaleMode = AutoScaleMode.Font; StartPosition = FormStartPosition.CenterParent; BackColor = Color.FromArgb(247, 248, 243);
        ManufacturerPickerForm.Columns(stock, new[] { "manufacturer", "offeredReference", "description", "quantity", "unit", "currency", "unitPrice", "issue" });
        stock.Columns["quantity"].HeaderText = ManufacturerText.T("cStock"); stock.Columns["unitPrice"].HeaderText = L.T("colSalePrice");
        FlowLayoutPanel heading = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Padding = new Padding(8), BackColor = Color.FromArgb(245, 234, 193) };
        heading.Controls.Add(TextAccessController.Content(new Label { AutoSize = true, UseMnemonic = false, Text = part.Brand + " · " + part.DisplayNumber + " · " + (warehouse == "" ? WarehouseText.T("whAll") : ims.WarehouseName(warehouse)) }));
        fields = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, WrapContents = true, Padding = new Padding(8) };
        fields.Controls.Add(new Label { AutoSize = true, UseMnemonic = false, Text = ManufacturerText.T("rvUnit") }); fields.Controls.Add(unit);
        fields.Controls.Add(new Label { AutoSize = true, UseMnemonic = false, Text = ManufacturerText.T("rvCurrency") }); fields.Controls.Add(currency);
        fields.Controls.Add(sellingPrice); fields.Controls.Add(zero); fields.Controls.Add(review); fields.Controls.Add(status);
        fields.Controls.Add(CurrencyConfirmation.Link("offerConfirmCurrency", ims, () => status.Text = CurrencyLedger.DisplayCurrency(ims)));
        FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, WrapContents = true, Padding = new Padding(8) };
        Button use = new Button { Text = ManufacturerText.T("rvUse"), AutoSize = true, UseMnemonic = false, BackColor = Color.FromArgb(239, 183, 0) };
        Button blank = new Button { Text = ManufacturerText.T("rvBlank"), AutoSize = true, UseMnemonic = false };
        Button cancel = new Button { Text = SupplierDeskText.T("cancelPicker"), AutoSize = true, DialogResult = DialogResult.Cancel };
        actions.Controls.Add(use); actions.Controls.Add(blank); actions.Controls.Add(cancel);
        Controls.Add(stock); Controls.Add(heading); Controls.Add(fields); Controls.Add(actions); CancelButton = cancel;
        stock.SelectionChanged += delegate { FillReview(); };
        // After saving, the grid reloads and keeps the same item selected, so its recalculated
        // issues and price show at once.
        review.Click += delegate {
            try { Guard(); InventoryOfferStock row = Current(); if (row == null) return; SaveReview(row);
                LoadRows(row.ItemId); } catch (Exception ex) { status.Text = ex.Message; } };
        // The reference is resolved again instead of returning the grid's cached row, so changes
        // since the grid loaded are applied. Single throws if the item no longer matches, and the
        // message appears in status.
        use.Click += delegate { try { Guard(); InventoryOfferStock row = Current(); if (row == null) throw new InvalidOperationException(ManufacturerText.T("rvSelect"));
            SelectedStock = InventoryOfferLookup.Resolve(ims, part, warehouse).Single(s => s.ItemId == row.ItemId); Guard(); DialogResult = DialogResult.OK; Close(); }
            catch (Exception ex) { status.Text = ex.Message; } };
        blank.Click += delegate { try { Guard(); SelectedStock = null; DialogResult = DialogResult.OK; Close(); } catch (Exception ex) { status.Text = ex.Message; } };
        Shown += delegate { LoadRows(0); timer.Start(); };
        // A failed check disables the grid and all actions. The tick only ever re-enables the
        // review button, so the other controls stay disabled after that point.
        timer.Tick += delegate { try { Guard(); review.Enabled = !ims.ReadOnly && EmployeeAccess.Has("data.write") && EmployeeAccess.Has("stock.write");
            } catch (Exception ex) { use.Enabled = blank.Enabled = review.Enabled = false; stock.Enabled = false; status.Text = ex.Message; } };
        FormClosed += delegate { timer.Stop(); };
    }
    /// <summary>
    /// Inventory mode leaves only the status label visible among the review fields and hides the
    /// unit, currency and issue columns. The flag also changes the price column the next time
    /// LoadRows runs.
    /// </summary>
    internal void SetInventoryContext() {
        inventory = true;
        foreach (Control control in fields.Controls) control.Visible = object.ReferenceEquals(control, status);
        foreach (string column in new[] { "unit", "currency", "issue" }) stock.Columns[column].Visible = false;
    }
    private bool inventory;
    private FlowLayoutPanel fields;
    protected override void Dispose(bool disposing) { if (disposing) timer.Dispose(); base.Dispose(disposing); }
    /// <summary>
    /// Used at the start of every handler, so a loss of access shows up as a status message.
    /// </summary>
    private void Guard() { InventoryOfferProfiles.RequireRead(ims); if (require != null) require(); }
    /// <summary>
    /// Rows carry their InventoryOfferStock in Tag, set by LoadRows.
    /// </summary>
    private InventoryOfferStock Current() { return stock.CurrentRow == null ? null : stock.CurrentRow.Tag as InventoryOfferStock; }
    /// <summary>
    /// These checks give localized messages for the common mistakes before Save repeats its own
    /// stricter checks.
    /// </summary>
    private void SaveReview(InventoryOfferStock row) {
        if (!CurrencyLedger.Confirmed(ims)) throw new InvalidOperationException(ManufacturerText.F("rvNeedCurrency", CurrencyText.T("moneyTab"), CurrencyText.T("moneyConfirm")));
        if (unit.Text.Trim().Length == 0) throw new InvalidOperationException(ManufacturerText.T("rvNeedUnit"));
        if (CurrencyLedger.Code(currency.Text) != CurrencyLedger.BaseCurrency(ims)) throw new InvalidOperationException(ManufacturerText.F("rvWrongCurrency", CurrencyLedger.BaseCurrency(ims)));
        InventoryOfferProfiles.Save(ims, row.ItemId, unit.Text, currency.Text, zero.Checked);
    }
    internal static string IssueText(string issue) {
        string text = issue ?? "";
        // Each English sentence from Resolve is replaced in place. A sentence missing from the
        // table stays in English.
        foreach (string[] pair in Issues) text = text.Replace(pair[0], ManufacturerText.T(pair[1]));
        return text;
    }
    /// <summary>
    /// The first entries must match Resolve's issue strings character for character, or the
    /// translation silently does not apply.
    /// </summary>
    private static readonly string[][] Issues = {
        new[] { "Review stock unit and selling-price currency.", "iProfile" }, new[] { "Review confirmed stock base currency.", "iCurrency" },
        new[] { "Selling price changed; review the current price.", "iChanged" }, new[] { "Review a nonnegative selling price.", "iNegative" },
        new[] { "Zero selling price is unknown until explicitly confirmed.", "iZero" }, new[] { "No stock in the selected warehouse scope.", "iNoStock" },
        new[] { "Multiple exact stock items; select an explicit item.", "iSeveral" }
    };
    /// <summary>
    /// keep is the item id to select after reloading; Shown passes 0.
    /// </summary>
    private void LoadRows(int keep) {
        try {
            Guard(); List<InventoryOfferStock> rows = InventoryOfferLookup.Resolve(ims, part, warehouse); stock.Rows.Clear();
            // In inventory mode the price column shows the item's current sale price even when
            // unreviewed. Otherwise it shows only the reviewed UnitPrice, or a blank cell.
            foreach (InventoryOfferStock row in rows) { int index = stock.Rows.Add(row.Brand, row.Number, row.Name, row.Quantity.ToString(CultureInfo.InvariantCulture), row.Unit, row.Currency, inventory && ims.Items.ContainsKey(row.ItemId) ? ims.Items[row.ItemId].SalePrice.ToString(CultureInfo.InvariantCulture) : (row.UnitPrice.HasValue ? row.UnitPrice.Value.ToString(CultureInfo.InvariantCulture) : ""), IssueText(row.Issue)); stock.Rows[index].Tag = row; if (row.ItemId == keep) stock.CurrentCell = stock.Rows[index].Cells[0]; }
            // The status line reports no match, one match or several matches.
            status.Text = ManufacturerText.T(rows.Count == 0 ? "rvNone" : rows.Count > 1 ? "rvSeveral" : "rvOne");
            FillReview();
        } catch (Exception ex) { status.Text = ex.Message; }
    }
    private void FillReview() {
        // With no current row, the review button is disabled and the fields keep their previous
        // values.
        try { Guard(); InventoryOfferStock row = Current(); if (row == null) { review.Enabled = false; return; }
            // The profile is read from the file each time, so the fields reflect what is saved,
            // not what was typed before.
            Dictionary<int, InventoryOfferProfile> profiles = InventoryOfferProfiles.Load(ims); InventoryOfferProfile profile; profiles.TryGetValue(row.ItemId, out profile);
            // Without a profile, the unit is blank and the currency defaults to the confirmed base
            // currency.
            unit.Text = profile == null ? "" : profile.Unit; currency.Text = profile == null ? CurrencyLedger.BaseCurrency(ims) : profile.Currency; zero.Checked = profile != null && profile.ZeroPriceConfirmed;
            // If the item has been removed from the store, the lookup throws and the message
            // appears in status.
            sellingPrice.Text = ManufacturerText.F("rvPrice", ims.Items[row.ItemId].SalePrice.ToString(CultureInfo.InvariantCulture));
            review.Enabled = !ims.ReadOnly && EmployeeAccess.Has("stock.write") && EmployeeAccess.Has("data.write");
        } catch (Exception ex) { status.Text = ex.Message; }
    }
}

/// <summary>A scan-enabled receiving/counting row.</summary>
internal sealed class InventoryScanRow {
    /// <summary>
    /// Reference, Brand and Name are copied from the item when the row is built. Quantity starts at
    /// 1 and Selected at true. BaselineMarker is kept as passed.
    /// </summary>
    internal readonly int ItemId; internal readonly string Code, Reference, Brand, Name; internal readonly decimal Expected;
    internal decimal Quantity = 1m; internal bool Selected = true; internal readonly string BaselineMarker;
    internal InventoryScanRow(ImsItem item, string code, decimal expected, string marker) { ItemId = item.Id; Code = code; Reference = item.Number; Brand = item.Brand; Name = item.Name; Expected = expected; BaselineMarker = marker; }
}
}
