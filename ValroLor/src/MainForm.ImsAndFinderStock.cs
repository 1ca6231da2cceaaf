/*
 * Adds the stock and workspace side of the main form: opening the inventory workspace, syncing
 * stock into the parts finder, and the finder's add-to-stock and add-to-invoice shortcuts. It also
 * shows and exports reviewed import results as evidence dialogs, spreadsheets or quotation PDFs.
 * BuildIms must run first: it fills ims and erp, and the finder methods use those to decide what
 * to show and enable. RefreshFinderStock copies ledger quantities into data.Stock.
 * UpdateFinderStockLabel and the two Finder actions then look up a single unambiguous ledger line
 * through StockItemFor. Access checks run again at each entry point, because EmployeeAccess can
 * change while the form is open.
 */
using System;
using System.Text;
using System.IO;
using System.Linq;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Security.Principal;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Printing;
using System.Runtime.Serialization.Json;

namespace ValroLor {
  public partial class MainForm : Form {
    /// <summary>
    /// Checked with CatalogueFinderSelected; when both are true, the finder actions and stock label
    /// go to the catalogue-finder versions instead of the ledger-based code below.
    /// </summary>
    bool consistentFinderReady;
    // ERP state
    ErpStore erp;
    /// <summary>
    /// Client page; the tab-change handler refreshes it before the data null check, so it works
    /// while other data is still loading.
    /// </summary>
    TabPage pgClients;
    /// <summary>
    /// While set, the tab-change handler does no refresh work at all.
    /// </summary>
    bool finderTourNavigating;
    /// <summary>
    /// When not null, the list shows reviewed import lines, and the selection and save handlers
    /// below work on them instead of on parts.
    /// </summary>
    ImportedPartDocument reviewedImportResults;
    /// <summary>
    /// Catalog that resolves the SelectedPartId and relation ids of reviewedImportResults lines.
    /// </summary>
    ICatalogReadStore reviewedImportCatalog;
    // Client, supplier and invoicing state
    ImsStore ims;
    /// <summary>
    /// Held open with FileShare.None for the whole session so a second instance cannot get write
    /// access; it stays null when another process holds the lock and the store runs read-only.
    /// </summary>
    FileStream imsLock;
    // ---------------------------------------------------
    #region Add / Adjust stock tab (IMS canonical item ledger)
    // ---------------------------------------------------
    TabControl mainTabs;
    /// <summary>
    /// Created in BuildIms and added to mainTabs in a fixed order after their builders run.
    /// </summary>
    TabPage pgInv, pgSales, pgRep;
    Button btnAddStock, btnAddInvoice;
    /// <summary>
    /// Shows quantity, price and location of the single ledger line that matches the finder's
    /// current part.
    /// </summary>
    Label finderStock;
    TextBox fCat, fNumber, fBrand, fName, fLocation;
    /// <summary>
    /// Sales document being edited and whether it is read-only; FinderAddToInvoice starts a new
    /// document when either rules out adding a line.
    /// </summary>
    ImsDoc sCur; bool sReadOnly;
    // ---------------------------------------------------
    #endregion
    Data data;
    TextBox details;
    ListView listView;
    Label status, listSummary;
    TabPage pgLanded;
    TabPage pgTransit;

    /// <summary>
    /// Returns false only when no reviewed import is active, so the caller falls back to its normal
    /// handling; any other case, including an empty selection, counts as handled. Without details,
    /// a line kept as a part shows the compact part view, and other lines show the import-only
    /// view. With details, a modal text dialog lists the read text, file, page, line, fingerprint,
    /// price, catalog sources and cross-references.
    /// </summary>
    bool SelectReviewedImportedPart(bool details) {
      if (reviewedImportResults == null) return false;
      ImportedPartAdapter.Guard();
      if (listView.SelectedItems.Count == 0) return true;
      ImportedPartLine line = listView.SelectedItems[0].Tag as ImportedPartLine;
      if (line == null) return true;
      if (!details) {
        int kept = ReviewedImportPartKept(line);
        if (kept >= 0) ShowCompact(kept);
        else ShowReviewedImportOnly(line);
        return true;
      }
      var res = line.Resolution;
      // Only an "exact" resolution brings catalog evidence; other states show just what was read
      // from the file.
      CatalogPart selected = res != null && res.State == "exact"
        ? reviewedImportCatalog.Get(res.SelectedPartId) : null;
      var lines = new List<string> {
        (line.ReviewedBrand + " " + line.Reference).Trim()
          + (string.IsNullOrWhiteSpace(line.QuantityText) ? "" : " · " + ImportedPartText.F("list.quantity", (line.QuantityText + " " + line.Unit).Trim())),
        ""
      };
      // Inserted at index 1 so the raw text comes right after the brand/reference heading and
      // before the blank separator.
      if (!string.IsNullOrWhiteSpace(line.OriginalText))
        lines.Insert(1, ImportedPartText.K("ev.read") + " " + line.OriginalText.Replace("\t", "   "));
      // Page is stored zero-based and shown one-based; a negative page leaves the page part out.
      lines.Add(ImportedPartText.F("ev.file", reviewedImportResults.SourceFileName)
        + (line.Page < 0 ? "" : " · " + ImportedPartText.F("ev.page", line.Page + 1))
        + " · " + ImportedPartText.F("ev.line", line.Row));
      if (!string.IsNullOrEmpty(reviewedImportResults.SourceSha256))
        lines.Add(ImportedPartText.F("ev.print", reviewedImportResults.SourceSha256));
      string price = ((line.SourcePriceText ?? "") + " " + (line.SourceCurrency ?? "")).Trim();
      if (price != "") lines.Add(ImportedPartText.F("ev.price", price));
      if (selected != null) {
        lines.Add(""); lines.Add(ImportedPartText.K("ev.sources"));
        lines.AddRange(selected.Evidence.Select(e => e.Title + " · " + e.Page + " · " + e.Url + " · " + e.Note));
        lines.Add(""); lines.Add(ImportedPartText.K("ev.xrefs"));
        lines.AddRange(ReviewedImportLinks(reviewedImportCatalog, selected).Select(x => string.Join(" · ", x)));
      }
      using (var dialog = new Form { Text = ImportedPartText.K("ev.title"), Size = new Size(850, 620),
        StartPosition = FormStartPosition.CenterParent, ShowInTaskbar = false, MinimizeBox = false }) {
        dialog.Controls.Add(new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true,
          ScrollBars = ScrollBars.Both, Text = string.Join("\r\n", lines.ToArray()), Font = this.Font });
        // Each time the plan is checked again, a failing Guard closes the open dialog instead of
        // leaving evidence on screen.
        ObservePlanDialog(dialog, delegate {
          try { ImportedPartAdapter.Guard(); } catch (Exception) { dialog.Close(); }
        });
        Quiet.Place(dialog, this); dialog.ShowDialog(this);
      }
      return true;
    }

    /// <summary>
    /// Builds one row per relation that touches the part, always describing the other end: brand,
    /// display number, relation kind, then evidence URL, page and note (empty when the relation has
    /// no evidence). Relations whose other part cannot be found are skipped.
    /// </summary>
    static List<string[]> ImportedRelations(ICatalogReadStore catalog, CatalogPart part) {
      var rows = new List<string[]>();
      foreach (var r in catalog.Relations(part.Id)) {
        var other = catalog.Get(r.FromId == part.Id ? r.ToId : r.FromId);
        if (other == null) continue;
        var e = r.Evidence;
        rows.Add(new[] { other.Brand, other.DisplayNumber, r.Kind, e == null ? "" : e.Url,
          e == null ? "" : e.Page, e == null ? "" : e.Note });
      }
      return rows;
    }

    /// <summary>
    /// Builds the export table: a header row, then one row for each included line, followed by one
    /// "Suggestion only" row for each relation of an exactly matched part. Unresolved lines show
    /// "unmatched" and fall back to their own description and original text.
    /// </summary>
    List<string[]> ReviewedImportExportRows(bool request) {
      ImportedPartAdapter.Guard(); EmployeeAccess.Require("data.export");
      var rows = new List<string[]> { new[] { L.T("colLineNo"), ImportedPartText.T("Requested brand", "Marque demandée", "Marca solicitada", "Angefragte Marke", "请求品牌"), L.T("colInput"), ImportedPartText.T("Quantity", "Quantité", "Cantidad", "Menge", "数量"), L.T("colBrand"), L.T("colNumber"), L.T("colName"), ImportedPartText.T("Relation / review status", "Relation / vérification", "Relación / revisión", "Beziehung / Prüfung", "关系 / 审核状态"), ImportedPartText.T("Evidence", "Preuve", "Evidencia", "Nachweis", "证据") } };
      foreach (var line in reviewedImportResults.Lines.Where(l => l.Included)) {
        var res = line.Resolution;
        CatalogPart part = res != null && res.State == "exact" ? reviewedImportCatalog.Get(res.SelectedPartId) : null;
        rows.Add(new[] { line.SourceLineId, line.ReviewedBrand, line.Reference, line.QuantityText, part == null ? "" : part.Brand, part == null ? "" : part.DisplayNumber, part == null ? line.Description : part.Name, res == null ? "unmatched" : res.State, part == null ? line.OriginalText : string.Join("; ", part.Evidence.Select(e => e.Url + " " + e.Page + " " + e.Note).ToArray())});
        if (part != null) foreach (var row in ImportedRelations(reviewedImportCatalog, part))
          rows.Add(new[] { line.SourceLineId, line.ReviewedBrand, line.Reference, line.QuantityText, row[0], row[1], part.Name, "Suggestion only: " + row[2], string.Join(" · ", row.Skip(3).ToArray()) });
      }
      // For a price request, five supplier columns are appended, with headers on row 0 and blanks
      // elsewhere, giving 14 columns; the PDF projection below depends on that count.
      if (request) rows = rows.Select((r, i) => r.Concat(i == 0 ? new[] { ImportedPartText.T("Supplier unit price", "Prix unitaire fournisseur", "Precio unitario proveedor", "Lieferantenstückpreis", "供应商单价"), ImportedPartText.T("Currency", "Devise", "Moneda", "Währung", "币种"), ImportedPartText.T("Available quantity", "Quantité disponible", "Cantidad disponible", "Verfügbare Menge", "可用数量"), ImportedPartText.T("Delivery", "Livraison", "Entrega", "Lieferung", "交货"), ImportedPartText.T("Supplier remarks", "Remarques fournisseur", "Observaciones proveedor", "Lieferantenhinweise", "供应商备注") } : new[] { "", "", "", "", "" }).ToArray()).ToList();
      // Guard is called again after building, so a plan change during the build stops the export
      // before anything is written.
      ImportedPartAdapter.Guard(); return rows;
    }
    void WriteReviewedImportFile(string path, bool request, bool pdf) {
      var rows = ReviewedImportExportRows(request); ImportedPartAdapter.Guard(); EmployeeAccess.Require("data.export");
      if (pdf) {
        if (!request) throw new ArgumentException("PDF is available for the quotation worksheet.");
        // Merges the 14 request columns into 8 PDF columns and leaves out the Evidence column at
        // index 8. For example, r[1] and r[2] become "brand reference". The widths passed below
        // add up to 100.
        Func<string[], string[]> project = r => new[] { r[0], r[1] + " " + r[2], r[3], r[4] + " " + r[5], r[6] + "\n" + r[7], r[9] + " " + r[10], r[11] + " " + r[12], r[13] };
        var header = new[] { rows[0][0], rows[0][1] + " / " + rows[0][2], rows[0][3], L.T("colBrand") + " / " + L.T("colNumber"), L.T("colName") + " / " + rows[0][7], rows[0][9] + " / " + rows[0][10], rows[0][11] + " / " + rows[0][12], rows[0][13] };
        PdfTable.Write(path, new[] { "REQUEST FOR QUOTATION — REVIEWED ALTERNATIVE REFERENCES", "Source: " + listSource, "Alternatives are suggestions. Verify compatibility and quote price, availability and delivery." }, header, new[] { 5f, 16f, 7f, 17f, 25f, 10f, 10f, 10f },
          rows.Skip(1).Select(r => new PdfTableRow { Cells = project(r) }).ToList(), "");
      } else {
        InvoiceImport.WriteXlsx(path, new List<KeyValuePair<string, List<string[]>>> { new KeyValuePair<string, List<string[]>>(request ? "Price request" : "Reviewed references", rows) }, new int[]{0, 2, 5});
      }
    }

    /// <summary>
    /// Returns false only when there is no reviewed import, so the caller can handle the command
    /// another way. A cancelled dialog still counts as handled. A failure in access checks or
    /// writing is shown as a warning and not thrown.
    /// </summary>
    bool SaveReviewedImportResults(bool request) {
      if (reviewedImportResults == null) return false;
      try { ImportedPartAdapter.Guard(); EmployeeAccess.Require("data.export");
        using (var dialog = new SaveFileDialog { RestoreDirectory = true,
          Filter = request ? "Excel (*.xlsx)|*.xlsx|PDF (*.pdf)|*.pdf" : "Excel (*.xlsx)|*.xlsx", DefaultExt = "xlsx",
          AddExtension = true, FileName = (request ? "Price request - " : "Reviewed references - ") + listSource }) {
          if (dialog.ShowDialog(this) != DialogResult.OK) return true;
          // For requests, PriceRequestPath uses the chosen filter index to decide between PDF and
          // Excel and sets pdf to match.
          bool pdf = false; string path = request ? PriceRequestPath(dialog.FileName, dialog.FilterIndex, out pdf)
            : dialog.FileName; WriteReviewedImportFile(path, request, pdf);
          listSummary.Text = "Saved " + Path.GetFileName(path);
        }
      } catch (Exception ex) { Quiet.Box(this, ex.Message, "Export reviewed references", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
      return true;
    }

    /// <summary>
    /// Two fixed decimals with grouping, e.g. 1234.5 gives "1,234.50" under invariant-style
    /// symbols.
    /// </summary>
    static string Money(decimal v) { return v.ToString("#,##0.00", UI); }
    /// <summary>
    /// Drops trailing zeros, e.g. 3.50 gives "3.5" and 2.00 gives "2"; QtyExact keeps up to twelve
    /// decimals.
    /// </summary>
    static string Qty(decimal v) { return v.ToString("#,##0.##", UI); }
    static string QtyExact(decimal v) { return v.ToString("#,##0.############", UI); }
    static decimal ParseDec(string s) {
      return ImsStore.ParseNumber(s);
    }
    static void Warn(string msg) {
      Quiet.Box(msg, "Tellelio & Nordara Software", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    /// <summary>
    /// Opens the workspace, takes the lock, loads the IMS and ERP stores, and then builds and
    /// registers every stock-side tab. A failure that is not about a missing or unavailable chosen
    /// workspace is only warned about, and the pages are built anyway.
    /// </summary>
    void BuildIms() {
      // Startup is atomic: lock and reload the selected workspace before
      // enabling interactive pages or the startup-only off-shift backup.
      bool workspaceWasChosen;
      string path = WorkspaceStartup.Resolve(out workspaceWasChosen);

      ims = new ImsStore(path);
      erp = new ErpStore(ims);
      try {
        if (workspaceWasChosen)
          WorkspaceStartup.RequireExisting(path);
        else Directory.CreateDirectory(path);

        // Attempt the lock first. A sharing violation means another
        // operator has the workspace, but startup can still be safely
        // reviewed as a strict read-only session.
        try {
          imsLock = new FileStream(Path.Combine(path, "ims.lock"),
            FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        } catch (IOException lockEx) {
          // The low 16 bits are the Win32 error; 32 and 33 are the sharing and lock violations,
          // which mean another process has the workspace.
          int hr = System.Runtime.InteropServices.Marshal
            .GetHRForException(lockEx) & 0xFFFF;
          if (hr != 32 && hr != 33) {
            if (workspaceWasChosen)
              throw new WorkspaceUnavailableException("imsWorkspaceReconnect",
                path, lockEx);
            throw;
          }
          // Read-only is set before LoadWorkspace, so loading already follows read-only rules.
          ims.ReadOnly = true;
        } catch (UnauthorizedAccessException accessEx) {
          if (!workspaceWasChosen) throw;
          throw new WorkspaceUnavailableException("imsWorkspaceReconnect",
            path, accessEx);
        }
        ims.LoadWorkspace(workspaceWasChosen);

        if (ImsStore.Override == null ||
            ImsStore.MarkOverrideFolder) ims.MarkNewWorkspace();
        erp.Load();
        ims.LoadWarnings.AddRange(erp.Warnings);

        // Only a writable owner takes the daily rollback copy. A loser of
        // the startup race remains read-only and may safely review even an
        // empty/fresh workspace without changing files or settings.
        if (ims.ReadOnly) Warn(L.T("imsLocked"));
        else ims.DailyBackup();
        // Up to 15 distinct warnings are shown, so repeated or very many load problems do not
        // produce a huge message box.
        if (ims.LoadWarnings.Count > 0) Warn(L.T("imsLoadWarnings") + "\r\n\r\n" +
          string.Join("\r\n", ims.LoadWarnings.Distinct().Take(15).ToArray()));
      } catch (Exception ex) {
        if (workspaceWasChosen) {
          // Distinguish a missing chosen path from another startup failure;
          // the local-store fallback may be used only after the directory
          // is known to be absent.
          try { if (ex is WorkspaceUnavailableException)
                  throw (WorkspaceUnavailableException)ex;
            else WorkspaceStartup.RequireExisting(path); }
          catch (WorkspaceUnavailableException) {
            // Releases the lock before rethrowing, so a caller that switches workspaces does not
            // keep this folder locked.
            if (imsLock != null) { imsLock.Dispose(); imsLock = null; }
            throw;
          }
        }
        Warn(L.F("imsLoadFailed", ex.Message, path));
      }

      pgInv = new TabPage(); pgSales = new TabPage(); pgClients = new TabPage();
      pgRep = new TabPage();
      BuildInventoryPage(); BuildInventoryRecordLifecycle();
      BuildSalesPage(); SalesDocumentsInitialize();
      BuildTradingUpgradeActions();
      BuildClientsPage();
      BuildReportsPage();
      BuildLanded();
      BuildTransit();
      mainTabs.TabPages.Add(pgInv); mainTabs.TabPages.Add(pgSales); mainTabs.TabPages.Add(pgClients);
      mainTabs.TabPages.Add(pgRep);
      mainTabs.TabPages.Add(pgLanded); mainTabs.TabPages.Add(pgTransit);

      // The tab handler refreshes only the page being entered. The client check comes before the
      // data check, so that tab works while the rest is still loading.
      mainTabs.SelectedIndexChanged += delegate {
        if (finderTourNavigating) return;
        if (mainTabs.SelectedTab == pgClients) { RefreshClients(); return; }
        if (data == null) return;          // IMS or legacy data still loading
        if (mainTabs.SelectedTab == pgInv) RefreshInventory();
        else if (mainTabs.SelectedTab == pgSales) { RefreshDocs(); UpdateAccLine(); }
        else if (mainTabs.SelectedTab == pgRep) { AdvanceReportDates(); RefreshReports(); }
      };
    }

    /// <summary>
    /// Builds the finder's green action strip. When EmployeeAccess changes, the stock lookup, label
    /// and current part view are refreshed, on the UI thread if the event comes from another
    /// thread. The handler is removed on FormClosed so the event source no longer calls into a
    /// closed form.
    /// </summary>
    Panel BuildFinderBar() {
      var bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 30, WrapContents = false,
        Padding = new Padding(2, 2, 0, 0), BackColor = Color.FromArgb(235, 245, 235) };
      btnAddStock = new Button { AutoSize = true, Height = 24, FlatStyle = FlatStyle.System };
      btnAddInvoice = new Button { AutoSize = true, Height = 24, FlatStyle = FlatStyle.System };
      finderStock = new Label { AutoSize = true, Margin = new Padding(8, 6, 0, 0), ForeColor = Color.DarkGreen };
      btnAddStock.Click += delegate { FinderAddToStock(); };
      btnAddInvoice.Click += delegate { FinderAddToInvoice(); };
      bar.Controls.AddRange(new Control[] { btnAddStock, btnAddInvoice, finderStock });
      BuildRfqFinderButtons(bar);
      EventHandler accessChanged = delegate {
        if (IsDisposed || Disposing) return;
        Action refreshAccess = delegate {
          RefreshFinderStock();
          UpdateFinderStockLabel();
          if (!CatalogueFinderSelected && data != null && curPart >= 0) Show(curPart);
        };
        // BeginInvoke needs a window handle, and it can throw while the form is shutting down, so
        // that case is skipped.
        if (InvokeRequired) { if (IsHandleCreated) try { BeginInvoke((Delegate)refreshAccess); } catch (InvalidOperationException) { } }
        else refreshAccess();
      };
      EmployeeAccess.Changed += accessChanged;
      FormClosed += delegate { EmployeeAccess.Changed -= accessChanged; };
      return bar;
    }
    /// <summary>
    /// Rebuilds data.Stock (whole units for each cleaned part number) and data.StockExtra (price
    /// and location text). Without stock.read both are replaced with empty maps, so the finder
    /// shows no stock.
    /// </summary>
    void RefreshFinderStock() {
      if (data == null || ims == null) return;
      var stock = new Dictionary<string, int>();
      var extra = new Dictionary<string, string>();
      if (!EmployeeAccess.Has("stock.read")) {
        data.Stock = stock; data.StockExtra = extra; return;
      }
      var perPart = new Dictionary<string, long>();
      foreach (ImsItem it in ims.Items.Values) {
        // Lines below one unit are left out, and fractions are dropped, so 2.7 counts as 2.
        if (it.Qty < 1m) continue;
        string key = Data.Clean(it.Number);
        // Clamp before narrowing so an extreme stock level cannot wrap into
        // a nonsensical "in stock" count.
        long awkwardAmount = (long)Math.Floor(Math.Min(it.Qty, int.MaxValue));
        long existing;
        perPart.TryGetValue(key, out existing);
        perPart[key] = existing + awkwardAmount;
        // When several lines share a cleaned number, the one enumerated last decides the price and
        // location text.
        extra[key] = "@ " + Money(it.SalePrice) + " " + Cur()
                   + (it.Location != "" ? "  [" + it.Location + "]" : "");
      }
      long total = perPart.Values.Sum();
      // Per-part sums are longs and can exceed the int range. If the grand total fits, each part
      // keeps its sum; otherwise each is capped at an equal share, e.g. with 3 parts at
      // int.MaxValue / 3 = 715827882.
      long allocation = total <= int.MaxValue ? int.MaxValue
                                              : int.MaxValue / Math.Max(1, perPart.Count);
      foreach (var pair in perPart)
        stock[pair.Key] = (int)Math.Min(pair.Value, allocation);
      data.Stock = stock;
      data.StockExtra = extra;
    }

    string Cur() { return ims != null ? CurrencyLedger.BaseCurrency(ims) : ""; }

    // The part (principal record) currently selected in the finder, or -1
    int FinderMainPart() {
      // Uses the principal part of the current selection, so all related references look up the
      // same stock line.
      return curPart >= 0 && data != null ? data.Analyze(curPart).Main : -1;
    }

    // The stock line matching a part across all brands
    ImsItem StockItemFor(int part) {
      // Checks the index against both arrays before reading brand and number.
      return part >= 0 && data != null && part < data.Number.Length
             && part < data.Brand.Length
        ? UniqueManufacturerStockItem(data.Brand[part], data.Number[part]) : null;
    }

    // Finder quick-selection must not infer a source from the reference
    // number alone.  Acceptable/identical manufacturer books may contain
    // the same final number; choosing the first or the cheapest such line
    // could issue stock from the wrong manufacturer.  Only an exact,
    // canonical manufacturer+reference match with one live ledger line is
    // accepted as an unambiguous transaction source.
    ImsItem UniqueManufacturerStockItem(string brand, string number) {
      // Returns null, meaning no stock shortcut, when reading is not allowed, the store is not
      // loaded, or the permission or plan is missing.
      if (!FinderReadAllowed || ims == null || !ims.Loaded
          || !PlanAccess.Has("stock")
          || !EmployeeAccess.Has("stock.read")) return null;
      try {
        brand = BrandCatalogRules.CanonicalBrand(brand);
        string key = BrandCatalogRules.NumberKey(brand, number);
        if (key == null) return null;
        // Stock can contain thousands of lines; this existence-shaped
        // lookup needs at most two matches to prove ambiguity.
        var matches = ims.Items.Values.Where(i =>
          string.Equals((i.Brand ?? "").Trim(), brand,
            StringComparison.OrdinalIgnoreCase)
          && BrandCatalogRules.NumberKey(brand, i.Number) == key).Take(2)
          .ToList();
        // Zero matches or two or more (ambiguous) both give null.
        return matches.Count == 1 ? matches[0] : null;
      } catch (ArgumentException) { return null; }
    }

    /// <summary>
    /// Updates which stock controls are visible and enabled, and the label text. Both buttons also
    /// need a loaded, writable store and a selected part: Add-to-stock needs stock.write, and
    /// Add-to-invoice needs sales plan, read and write access.
    /// </summary>
    void UpdateFinderStockLabel() {
      if (finderStock == null) return;
      UpdateRfqFinderButtons();
      if (consistentFinderReady && CatalogueFinderSelected) {
        UpdateCatalogueFinderStockLabel(); return;
      }
      // Finder stock lookup is a read-only finder shortcut, but the
      // actions it can launch are stock workflow entry points.  Both
      // elements are hidden for read-off users instead of only disabling
      // the buttons, while daily catalogue lookup remains available.
      bool stockAllowed = FinderReadAllowed
        && PlanAccess.Has("stock") && EmployeeAccess.Has("stock.read");
      btnAddStock.Visible = btnAddInvoice.Visible = finderStock.Visible = stockAllowed;
      bool adjustable = data != null && curPart >= 0
        && ims != null && ims.Loaded && !ims.ReadOnly;
      btnAddStock.Enabled = stockAllowed && adjustable != false
        && EmployeeAccess.Has("stock.write");
      btnAddInvoice.Enabled = stockAllowed && adjustable != false
        && PlanAccess.Has("sales") && EmployeeAccess.Has("sales.read")
        && EmployeeAccess.Has("sales.write");
      if (!stockAllowed || data == null || ims == null) { finderStock.Text = ""; return; }
      ImsItem it = StockItemFor(FinderMainPart());
      finderStock.Text = it == null ? ""
        : L.F("finderInStock", Qty(it.Qty), Money(it.SalePrice) + " " + Cur(), it.Location);
    }

    // Transfer the finder's current search into the receive-stock form
    void FinderAddToStock() {
      if (consistentFinderReady && CatalogueFinderSelected) {
        try { UseCatalogueFinderReference(false); } catch (Exception ex) { Warn(ex.Message); } return;
      }
      if (!FinderReadAllowed || !PlanAccess.Has("stock")) return;
      if (!EmployeeAccess.Has("stock.read")
          || !EmployeeAccess.Has("stock.write")) return;
      int p = FinderMainPart();
      if (p < 0) return;
      ImsItem existing = StockItemFor(p);
      mainTabs.SelectedTab = pgInv;
      if (existing != null) {
        // Stock already exists: jump straight to the guided receive process
        SelectInvItem(existing.Id);
        InvMode("receive");
      } else {
        // Not stocked yet: open the add form, prefilled with the part
        InvMode("add");
        fNumber.Text = data.Number[p];
        fBrand.Text = data.Brand[p];
        fName.Text = data.Name[p] ?? "";
        // The category field also gets the part number as a starting value.
        fCat.Text = data.Number[p];
        fLocation.Focus();
      }
    }

    // Transfer the finder's current search into a sales invoice
    void FinderAddToInvoice() {
      if (consistentFinderReady && CatalogueFinderSelected) {
        try { UseCatalogueFinderReference(true); } catch (Exception ex) { Warn(ex.Message); } return;
      }
      if (!FinderReadAllowed || !PlanAccess.Has("stock")
          || !PlanAccess.Has("sales")) return;
      if (!EmployeeAccess.Has("stock.read")
          || !EmployeeAccess.Has("sales.read")
          || !EmployeeAccess.Has("sales.write")) return;
      int p = FinderMainPart();
      if (p < 0) return;
      ImsItem it = StockItemFor(p);
      if (it == null) { Quiet.Box(L.F("notInStock", data.Number[p]), "Tellelio & Nordara Software"); return; }
      mainTabs.SelectedTab = pgSales;
      if (sReadOnly || sCur == null) NewDoc();
      try { AddLine(it, 1m, it.SalePrice); } catch (Exception ex) { Warn(ex.Message); }
    }

    /// <summary>
    /// Sets the label 3 pixels lower than the row's y so its text lines up with text boxes placed
    /// at the same y.
    /// </summary>
    static Label Lbl(Control parent, int x, int y, int w) {
      var l = new Label { Left = x, Top = y + 3, Width = w, AutoSize = false };
      parent.Controls.Add(l); return l;
    }
    static TextBox Box(Control parent, int x, int y, int w) {
      var t = new TextBox { Left = x, Top = y, Width = w };
      parent.Controls.Add(t); return t;
    }
    static Button Btn(Control parent, int x, int y, int w) {
      var b = new Button { Left = x, Top = y, Width = w, Height = 25 };
      parent.Controls.Add(b); return b;
    }

    /// <summary>
    /// Creates a details list with one column per width and empty headers; callers set the column
    /// titles afterwards.
    /// </summary>
    ListView List(int[] widths, bool rightAlignFrom) {
      var lv = new SmoothList {
        Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true,
        HideSelection = false, MultiSelect = false, GridLines = true
      };
      for (int i = 0; i < widths.Length; i++) lv.Columns.Add("", widths[i]);
      return lv;
    }

    // Copy a list's full content (headers + rows, tab separated) to the
    // clipboard so it can be pasted into Excel. An empty list is skipped and
    // clipboard failures are swallowed.
    static void CopyListView(ListView lv) {
      if (lv.Items.Count == 0) return;
      try { Clipboard.SetText(ListViewText(lv)); } catch (Exception) { }
    }

    /// <summary>
    /// The header row uses the column titles with sort arrows removed, followed by one
    /// tab-separated line for each item and all its subitems.
    /// </summary>
    static string ListViewText(ListView lv) {
      var sb = new StringBuilder();
      sb.AppendLine(string.Join("\t", lv.Columns.Cast<ColumnHeader>().Select(c => SortArrowless(c.Text)).ToArray()));
      foreach (ListViewItem it in lv.Items)
        sb.AppendLine(string.Join("\t", it.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text).ToArray()));
      return sb.ToString();
    }
  }
}
