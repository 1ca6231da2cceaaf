/*
 * Edits a batch of shipping labels in a grid, previews the selected label as a bitmap and prints
 * each label as many times as its copy count. The grid is the working store: the edit boxes write
 * into the current row, and ReadRow copies a row's text back into the matching ShippingLabelModel
 * by reflection before any render. The loading and writing flags stop box and grid change events
 * from feeding each other. Printing runs Preflight and a printer check, then the PrintPage handler
 * maps a running page counter to a label through PageModel. A timer and access change events
 * re-check read rights, and the form is emptied and closed when they fail.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace ValroLor {
internal sealed class ShippingLabelForm: Form {
  readonly ImsStore ims;
  /// <summary>
  /// Called by RequireRead after the store check; any exception it throws counts as lost access in
  /// AccessChanged.
  /// </summary>
  readonly Action sourceGuard;
  /// <summary>
  /// One model per grid row, in the same order, so row i is read into labels[i]. It is emptied
  /// together with the grid rows when access is withdrawn.
  /// </summary>
  readonly List<ShippingLabelModel> labels;
  readonly DataGridView grid;
  readonly PictureBox preview;
  readonly Label status, caption, count, customerCaption;
  readonly ComboBox language, format;
  readonly CustomerPicker customer;
  readonly PrintDocument document;
  readonly Button print, pages, previous, next;
  readonly Panel editor, nav;
  readonly CheckBox same;
  /// <summary>
  /// Edit boxes keyed by the model field they show. Box fills it, and LoadRow walks it to copy the
  /// current row into the boxes.
  /// </summary>
  readonly Dictionary<string, TextBox> boxes = new Dictionary<string, TextBox>(StringComparer.Ordinal);
  /// <summary>
  /// Fonts created by this form and disposed with it.
  /// </summary>
  readonly List<Font> ownFonts = new List<Font>();
  /// <summary>
  /// page is the running page of the current print job, reset in BeginPrint. shownDpi is the
  /// density of the displayed preview, compared on resize to decide whether to re-render. loadedRow
  /// is the row last copied into the boxes, or -1 before the first load. tabOrder hands out
  /// consecutive tab indexes to the editor controls.
  /// </summary>
  int page, shownDpi = 0, loadedRow = -1, tabOrder;
  /// <summary>
  /// loading is set while code fills the boxes and writing while code writes grid cells, so the
  /// change events they raise are ignored. withdrawn is set once access is lost and stops all later
  /// handling.
  /// </summary>
  bool loading, writing, withdrawn;
  /// <summary>
  /// True between ResizeBegin and ResizeEnd, so KeepOnScreen leaves a window being dragged alone.
  /// </summary>
  bool sizing;
  /// <summary>
  /// fitting and refit guard FitStatus against re-entry. held keeps a printing error in the status
  /// line, instead of the page count replacing it, until the next redraw or successful print
  /// action.
  /// </summary>
  bool fitting, refit, held;
  /// <summary>
  /// Printable area and hard margins cached for the current print job; jobAsked records whether
  /// they have been read yet.
  /// </summary>
  RectangleF jobArea;
  float jobMarginX, jobMarginY;
  bool jobAsked;

  // A printer error reports the named printer or the absence of one. An unresolved failure
  // still names what is installed and whether a default exists, so the message is diagnosable.
  internal static Action<string> PrinterAsked;
  /// <summary>
  /// Optional callback that receives the preview dialog before it is placed and shown.
  /// </summary>
  internal Action<Form> ExcludeFromTextSize;

  /// <summary>
  /// Reads one printer setting through answer, reporting the setting's name to PrinterAsked first
  /// when a listener is set. Printer and Win32 failures come back as an InvalidOperationException
  /// with a message from PrinterMessage.
  /// </summary>
  T Ask<T>(string question, Func<T> answer) {
    if (PrinterAsked != null) PrinterAsked(question);
    try { return answer(); }
    catch (InvalidPrinterException error) { throw Unusable(error); }
    catch (Win32Exception error) { throw Unusable(error); }
  }

  /// <summary>
  /// Any failure while listing printers is swallowed, so the original error is still reported. The
  /// list keeps whatever was read before the failure, and isDefault stays false.
  /// </summary>
  Exception Unusable(Exception error) {
    List<string> installed = new List<string>();
    bool isDefault = false;
    try {
      foreach (string name in PrinterSettings.InstalledPrinters)
        installed.Add(name);
      isDefault = document.PrinterSettings.IsDefaultPrinter;
    } catch (Exception) { }
    return new InvalidOperationException(
      PrinterMessage(document.PrinterSettings.PrinterName, installed, isDefault), error
    );
  }

  /// <summary>
  /// The checks run in order: no installed printer, then an empty name or a default printer missing
  /// from the list, and otherwise the named printer is unusable. Example: with installed {"A"} and
  /// name "B", isDefault true gives noDefaultPrinter, and isDefault false gives printerUnusable
  /// naming "B".
  /// </summary>
  internal static string PrinterMessage(string name, ICollection<string> installed, bool isDefault) {
    if (installed.Count == 0) return T("noPrinter");
    if (string.IsNullOrEmpty(name) || (isDefault && !installed.Contains(name)))
      return T("noDefaultPrinter");
    return F("printerUnusable", name);
  }

  static string T(string key) { return ShippingLabelText.T(key); }
  static string F(string key, params object[] values) { return ShippingLabelText.F(key, values); }

  /// <summary>
  /// Pixel width of single-line text in the given font, used to size captions, combo boxes and
  /// buttons.
  /// </summary>
  int Wide(string text, Font font) {
    return TextRenderer.MeasureText(text, font).Width;
  }
  internal ShippingLabelForm(ImsStore store, List<ShippingLabelModel> models)
    : this(store, models, null, null) { }

  internal ShippingLabelForm(ImsStore store, List<ShippingLabelModel> models,
                             Action sourceAccessGuard)
    : this(store, models, sourceAccessGuard, null) { }

  /// <summary>
  /// Read rights are checked before anything is built. The batch must have 1 to 1000 models, each
  /// non-null with a Code that Lookup finds (a result of 1 or more). The list is copied, but the
  /// models themselves are shared, and ReadRow writes into them.
  /// </summary>
  internal ShippingLabelForm(ImsStore store, List<ShippingLabelModel> models,
                             Action sourceAccessGuard,
                             IEnumerable<ImsCustomer> savedCustomers) {
    InventoryScanBatch.RequireRead(store);
    if (sourceAccessGuard != null) sourceAccessGuard();
    if (models == null || models.Count < 1) throw new ArgumentException(T("selectFirst"));
    if (models.Count > 1000) throw new ArgumentException(T("tooManyItems"));
    foreach (ShippingLabelModel m in models)
      if (m == null || InventoryBarcode.Lookup(store, m.Code) < 1)
        throw new ArgumentException(T("unknownItem"));
    ims = store;
    sourceGuard = sourceAccessGuard;
    labels = models.ToList();
    Name = "shippingLabelForm"; Text = T("title"); ClientSize = new Size(1100, 610);
    MinimumSize = new Size(940, 560); StartPosition = FormStartPosition.CenterParent;
    ShowInTaskbar = false; MinimizeBox = false;
    // Owned by ownFonts and disposed with the form.
    Font bold = new Font(Font, FontStyle.Bold);
    ownFonts.Add(bold);

    var bar = new Panel { Name = "shippingLabelBar", Dock = DockStyle.Bottom, Height = 44, TabIndex = 3 };
    // x tracks the next free left edge in the bottom bar.
    int x = 10;
    var languageCaption = new Label { Text = T("labelLanguage"), Left = x, Top = 13, Width = Wide(T("labelLanguage"), Font) + 18, Height = 18, UseMnemonic = false };
    x = languageCaption.Right + 2;
    // The width fits the widest entry in L.Names, plus room for the drop-down arrow.
    language = new ComboBox { Name = "shippingLabelLanguage", DropDownStyle = ComboBoxStyle.DropDownList, Left = x, Top = 10, Width = L.Names.Max(n => Wide(n, Font)) + 46, TabIndex = 0 };
    // The list shows each language by its name; the model keeps the code.
    language.Items.AddRange(ShippingLabelModel.Languages
      .Select(code => L.Names[Array.IndexOf(L.Codes, code.ToLowerInvariant())]).ToArray());
    // The combo follows only the first label's language, falling back to index 0 when IndexOf
    // returns -1. ReadRow then applies the chosen language to every label it reads.
    language.SelectedIndex = Math.Max(0, Array.IndexOf(ShippingLabelModel.Languages, labels[0].Language));
    x = language.Right + 14;
    var formatCaption = new Label { Text = T("stockCode"), Left = x, Top = 13, Width = Wide(T("stockCode"), Font) + 18, Height = 18, UseMnemonic = false };
    x = formatCaption.Right + 2;
    format = new ComboBox { Name = "shippingLabelFormat", DropDownStyle = ComboBoxStyle.DropDownList, Left = x, Top = 10,
      Width = Math.Max(Wide(T("qr"), Font), Wide(T("code128"), Font)) + 50, TabIndex = 1 };
    format.Items.AddRange(new object[] { T("qr"), T("code128") });
    // Only "Code128" selects the second entry; any other format shows as QR.
    format.SelectedIndex = labels[0].Format == "Code128" ? 1 : 0;
    x = format.Right;
    var cancel = new Button {
      Name = "shippingLabelClose", Text = T("close"), Width = Math.Max(88, Wide(T("close"), Font) + 30), Height = 28,
      Top = 8, Anchor = AnchorStyles.Top | AnchorStyles.Right, DialogResult = DialogResult.Cancel, TabIndex = 4, UseMnemonic = false
    };
    print = new Button { Name = "shippingLabelPrint", Text = T("print"), Width = Math.Max(88, Wide(T("print"), Font) + 30), Height = 28,
      Top = 8, Anchor = AnchorStyles.Top | AnchorStyles.Right, TabIndex = 3, UseMnemonic = false };
    pages = new Button { Name = "shippingLabelPrintPreview", Text = T("printPreview"), Width = Math.Max(88, Wide(T("printPreview"), Font) + 30), Height = 28,
      Top = 8, Anchor = AnchorStyles.Top | AnchorStyles.Right, TabIndex = 2, UseMnemonic = false };
    // The bar is laid out at a nominal width of 1100. The buttons go right to left from 10 px
    // inside the right edge, with 8 px gaps, and their right anchor then follows the real width.
    bar.Width = 1100;
    cancel.Left = 1090 - cancel.Width; print.Left = cancel.Left - 8 - print.Width; pages.Left = print.Left - 8 - pages.Width;
    bar.Controls.AddRange(new Control[] { languageCaption, language, formatCaption, format, pages, print, cancel });
    // The minimum width is the end of the left controls (x), plus 16, plus the button block (1100
    // - pages.Left), plus the window frame (Width - ClientSize.Width). Example: x 400, pages.Left
    // 800 and frame 16 give 400 + 16 + 300 + 16 = 732, so 940 applies.
    MinimumSize = new Size(Math.Max(940, x + 16 + (1100 - pages.Left) + (Width - ClientSize.Width)), 560);

    var list = new Panel { Name = "shippingLabelList", Dock = DockStyle.Left, Width = 250,
      Padding = new Padding(8, 8, 4, 4), TabIndex = 0 };
    var countWidget = new Label {
      Name = "shippingLabelCount", Dock = DockStyle.Top, Height = 22,
      Text = F("labelsCount", labels.Count), Font = bold, UseMnemonic = false
    };
    count = TextAccessController.Content(countWidget);
    grid = new DataGridView {
      Name = "shippingLabelRows", Dock = DockStyle.Fill,
      AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToResizeRows = false,
      AllowUserToResizeColumns = false, AllowUserToOrderColumns = false, RowHeadersVisible = false, ReadOnly = true,
      SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false,
      StandardTab = true, BackgroundColor = SystemColors.Window, BorderStyle = BorderStyle.FixedSingle
    };
    // There is one column per entry in Fields, named by the field, so cells are addressed by field
    // name. The hidden columns still hold the data that the edit boxes change.
    foreach (string field in Fields) {
      bool visible = field == "Reference" || field == "ItemName" || field == "Copies";
      grid.Columns.Add(new DataGridViewTextBoxColumn {
        Name = field, HeaderText = field == "Reference" ? T("reference") : field == "ItemName" ? T("item") : field == "Copies" ? T("copies") : field, Visible = visible, SortMode = DataGridViewColumnSortMode.NotSortable
      });
    }
    // Reference, then name, then copies. ItemName alone absorbs the spare width.
    grid.Columns["Reference"].DisplayIndex = 0;
    grid.Columns["ItemName"].DisplayIndex = 1;
    grid.Columns["Copies"].DisplayIndex = 2;
    grid.Columns["ItemName"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
    grid.Columns["ItemName"].MinimumWidth = 40;
    // Each model fills a row by reading the non-public instance field of the same name. Decimals
    // go through StocktakeSessions.Decimal, other values become invariant text, and null becomes
    // "". Every name in Fields must exist as such a field, or GetField returns null and the call
    // throws.
    foreach (ShippingLabelModel l in labels) {
      DataGridViewRow row = grid.Rows[grid.Rows.Add()];
      foreach (string field in Fields) {
        object value = typeof(ShippingLabelModel).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(l);
        row.Cells[field].Value = value is decimal ? StocktakeSessions.Decimal((decimal)value)
                               : Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
      }
    }
    list.Controls.Add(grid); list.Controls.Add(count);

    editor = new Panel { Name = "shippingLabelFields", Dock = DockStyle.Left, Width = 410,
      AutoScroll = true, TabIndex = 1 };
    // Section and Row each return the y for the next line of the editor.
    int y = 6; y = Section(T("from"), y, bold);
    y = Row("SenderCompany", T("company"), y, 1, 270); y = Row("SenderAddress", T("address"), y, 3, 270); y = Row("SenderPhone", T("phone"), y, 1, 170);
    y = Section(T("to"), y + 4, bold);
    // Only named customers are offered, and only while customers may be read.
    var savedList = savedCustomers == null || !CustomersAllowed()
      ? new List<ImsCustomer>()
      : savedCustomers.Where(c => c != null && !string.IsNullOrEmpty(c.Name)).ToList();
    // The picker exists only when at least one named customer is offered. Otherwise customer and
    // customerCaption stay null, and every later use checks customer first.
    if (savedList.Count > 0) {
      customerCaption = Caption(T("customer"), y);
      customer = new CustomerPicker { Name = "shippingLabelCustomer", DropDownStyle = ComboBoxStyle.DropDownList, Left = 118,
        Top = y, Width = 270, TabIndex = tabOrder++, MaxDropDownItems = 16 };
      // Index 0 is the placeholder that ShowCustomer selects when no saved customer matches the
      // recipient.
      customer.Items.Add(T("chooseCustomer"));
      foreach (ImsCustomer c in savedList) customer.Items.Add(new SavedCustomer(c));
      customer.SelectedIndex = 0; editor.Controls.Add(customer);
      TextAccessController.SetHelp(customer, T("helpCustomer"));
      y += 26;
    }
    y = Row("RecipientCompany", T("name"), y, 1, 270); y = Row("RecipientAddress", T("address"), y, 4, 270); y = Row("RecipientPhone", T("phone"), y, 1, 170);
    // Offered only for more than one label. It starts checked when every row already has the same
    // sender and recipient fields.
    if (labels.Count > 1) {
      same = new CheckBox { Name = "shippingLabelSameParties", Text = T("sameParties"), Left = 10, Top = y, Width = 380, Height = 20,
        Checked = PartiesAlike(), TabIndex = tabOrder++, UseMnemonic = false };
      editor.Controls.Add(same);
      TextAccessController.SetHelp(same, T("helpSame"));
      y += 24;
    }
    y = Section(T("parcel"), y + 4, bold);
    // Reference and Brand share one row, so Row's return value is ignored and y advances by 26 by
    // hand.
    y = Row("ItemName", T("item"), y, 2, 270); Row("Reference", T("reference"), y, 1, 112);
    Beside("Brand", T("brand"), y, 238, 0, 388); y += 26;
    // One caption width that fits both the carton and copies texts, so the two boxes start at the
    // same left.
    int inputW = Math.Max(Wide(T("carton"), Font), Wide(T("copies"), Font)) + 12;
    // The Cartons box starts just after the Carton box's right edge, reading as "carton N of M".
    Row("Quantity", T("quantity"), y, 1, 64); int cartonX = Beside("Carton", T("carton"), y, 192, inputW, 0);
    Beside("Cartons", T("of"), y, cartonX + 6, 0, 0); y += 26;
    Row("Weight", T("weight"), y, 1, 64); Beside("Copies", T("copies"), y, 192, inputW, 0); y += 26;
    y = Row("Document", T("document"), y, 1, 170); y = Row("Note", T("note"), y, 1, 270);
    editor.Controls.Add(new Label { Name = "shippingLabelPrintOnly", Text = T("printOnly"),
      Left = 10, Top = y + 4, Width = 380, Height = 30, ForeColor = SystemColors.GrayText, UseMnemonic = false });
    // These keys exist because Row and Beside above created the boxes.
    TextAccessController.SetHelp(boxes["Copies"], T("helpCopies"));
    TextAccessController.SetHelp(boxes["Weight"], T("helpWeight"));
    TextAccessController.SetHelp(format, T("helpCode"));

    var picture = new Panel { Name = "shippingLabelPicture", Dock = DockStyle.Fill,
      Padding = new Padding(4, 8, 8, 4), TabIndex = 2 };
    caption = new Label { Name = "shippingLabelCaption", Dock = DockStyle.Top, Height = 22, Font = bold, UseMnemonic = false };
    nav = new Panel { Name = "shippingLabelNav", Dock = DockStyle.Bottom, Height = 78 };
    previous = new Button { Name = "shippingLabelPrevious", Text = T("previous"), Left = 0, Top = 4,
      Width = Math.Max(92, Wide(T("previous"), Font) + 26), Height = 26, TabIndex = 0, UseMnemonic = false };
    next = new Button { Name = "shippingLabelNext", Text = T("next"), Left = previous.Right + 6, Top = 4,
      Width = Math.Max(92, Wide(T("next"), Font) + 26), Height = 26, TabIndex = 1, UseMnemonic = false };
    // The width starts at the nav panel's width and follows it through the anchors; FitStatus sets
    // the height.
    status = TextAccessController.Content(new Label { Name = "shippingLabelStatus",
      Left = 0, Top = 34, Width = nav.Width, Height = 42, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
      UseMnemonic = false });
    nav.Controls.AddRange(new Control[] { previous, next, status });
    preview = new PictureBox { Name = "shippingLabelPreview", Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.CenterImage,
      BackColor = Color.FromArgb(120, 120, 120), Padding = new Padding(6) };
    picture.Controls.Add(preview); picture.Controls.Add(caption); picture.Controls.Add(nav);

    document = new PrintDocument { DocumentName = T("title") };
    // Sizes are in hundredths of an inch: 100 mm is 393.7 and 150 mm is 590.6, rounded to 394 x
    // 591.
    document.DefaultPageSettings.PaperSize = new PaperSize("100 x 150 mm", 394, 591);
    document.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
    // Each job, preview runs included, restarts at page 0 and reads the printable area afresh.
    document.BeginPrint += (sender, e) => { RequireRead(); page = 0; jobAsked = false; };
    document.EndPrint += (sender, e) => { jobAsked = false; };
    document.PrintPage += (sender, e) => {
      RequireRead();
      int model = PageModel(page);
      // The device density is rounded and clamped to 96–600; a 1200 dpi device renders at 600.
      int dpi = Math.Max(96, Math.Min(600, (int)Math.Round(e.Graphics.DpiX)));
      using (Bitmap image = labels[model].Render(dpi)) {
        // The page must hold 393.3 x 590.1 hundredths of an inch, just under the 393.7 x 590.6 of
        // a 100 x 150 mm label.
        if (e.PageBounds.Width < 393.3f || e.PageBounds.Height < 590.1f)
          throw new InvalidOperationException(T("paperSmall"));
        if (!jobAsked) {
          // The printer's area and offsets are read once per job.
          PageSettings settings = e.PageSettings;
          jobArea = Ask("PrintableArea", () => settings.PrintableArea);
          jobMarginX = Ask("HardMarginX", () => settings.HardMarginX);
          jobMarginY = Ask("HardMarginY", () => settings.HardMarginY);
          jobAsked = true;
        }
        // Smooth drawing is used only when the controller is a preview.
        bool smooth = document.PrintController != null && document.PrintController.IsPreview;
        DrawPrintedLabel(e.Graphics, image, e.PageBounds, jobArea, jobMarginX, jobMarginY, smooth);
      }
      // Pages continue until page reaches the total of all copies. With copies 2 and 3 there are
      // five pages: 0–1 print the first label and 2–4 the second.
      page++; e.HasMorePages = page < labels.Sum(l => l.Copies);
    };
    previous.Click += (sender, e) => MoveLabel(-1);
    next.Click += (sender, e) => MoveLabel(1);
    // Every label is validated and rendered before the preview dialog, which is sized to the
    // screen's working area.
    pages.Click += (sender, e) => Printing(() => {
      Preflight();
      // The printer is examined before the dialog opens, so an unusable printer
      // is reported rather than offered.
      PreflightPrinter();
      Rectangle area = Screen.FromControl(this).WorkingArea;
      using (PrintPreviewDialog dialog = PreviewWindow(area)) {
        dialog.Document = document; dialog.ShowDialog(this);
      }
    });
    // Labels are checked before the dialog. After OK, the rights and the printer chosen in the
    // dialog are checked again before sending.
    print.Click += (sender, e) => Printing(() => {
      Preflight();
      using (PrintDialog dialog = new PrintDialog { Document = document, UseEXDialog = true }) {
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        RequireRead(); PreflightPrinter(); Send();
      }
    });
    language.SelectedIndexChanged += (sender, e) => Redraw();
    format.SelectedIndexChanged += (sender, e) => Redraw();
    // Writes made by code, and writes during loading, are ignored. A change to the current row
    // reloads the boxes before the redraw.
    grid.CellValueChanged += (sender, e) => {
      if (writing || loading || withdrawn) return;
      if (e.RowIndex == Index) LoadRow();
      Redraw();
    };
    // Both events go to RowChanged, whose guard loads each row only once.
    grid.SelectionChanged += (sender, e) => RowChanged();
    grid.CurrentCellChanged += (sender, e) => RowChanged();
    grid.FontChanged += (sender, e) => FitListColumns();
    grid.SizeChanged += (sender, e) => FitListColumns();
    // The preview is re-rendered only when there is no image or the new size yields a different
    // density, so resizing within one density step keeps the bitmap.
    preview.SizeChanged += (sender, e) => {
      if (withdrawn || labels.Count == 0) return;
      if (preview.Image == null || PreviewDpi() != shownDpi) Run(ShowSelected);
    };
    status.TextChanged += (sender, e) => FitStatus();
    status.FontChanged += (sender, e) => FitStatus();
    nav.SizeChanged += (sender, e) => FitStatus();
    // The picker hands commits to TakeCustomer and resyncs its display through ShowCustomer.
    if (customer != null) {
      customer.Take = TakeCustomer; customer.Settle = ShowCustomer;
    }
    // Checking the box copies the current row's party fields to every row. Unchecking changes no
    // cells; it only stops Put from writing party fields to all rows.
    if (same != null) same.CheckedChanged += (sender, e) => {
      if (loading || withdrawn || !same.Checked) return;
      CopyParties(Index); Redraw();
    };
    Controls.Add(picture); Controls.Add(editor); Controls.Add(list); Controls.Add(bar);
    CancelButton = cancel;
    // Access is polled and also followed through change events, so a lost right closes the form.
    var accessWatcher = new System.Windows.Forms.Timer { Interval = 500 };
    accessWatcher.Tick += AccessChanged;
    accessWatcher.Start();
    PlanAccess.Changed += AccessChanged;
    EmployeeAccess.Changed += AccessChanged;
    // The static events hold delegates to this form, so they are unsubscribed when the form is
    // disposed.
    Disposed += (sender, e) => {
      accessWatcher.Stop(); accessWatcher.Dispose();
      PlanAccess.Changed -= AccessChanged;
      EmployeeAccess.Changed -= AccessChanged;
      // The print document is not a control, so it is disposed here with the preview image and the fonts.
      document.Dispose();
      if (preview.Image != null) { Image image = preview.Image; preview.Image = null; image.Dispose(); }
      foreach (Font f in ownFonts) f.Dispose();
    };
    ResizeBegin += (sender, e) => { sizing = true; };
    ResizeEnd += (sender, e) => { sizing = false; };
    // Moves the form back inside the screen's working area after a size change.
    SizeChanged += (sender, e) => KeepOnScreen();
    // The first preview is drawn when the form is shown; the constructor only fills the boxes from
    // the first row.
    Shown += (sender, e) => { LoadRow(); Redraw(); };
    FitListColumns();
    LoadRow();
  }

  /// <summary>
  /// The section heading takes 20 px, which is where the next line starts.
  /// </summary>
  int Section(string text, int y, Font bold) {
    editor.Controls.Add(new Label { Text = text, Left = 10, Top = y, Width = 380, Height = 18, Font = bold, ForeColor = Color.FromArgb(40, 70, 110), UseMnemonic = false });
    return y + 20;
  }

  Label Caption(string text, int y) {
    var c = new Label { Text = text, Left = 10, Top = y + 3, Width = 106, Height = 18, UseMnemonic = false };
    editor.Controls.Add(c);
    return c;
  }

  /// <summary>
  /// Each box takes the next tab index and is registered in boxes under its field. Every text
  /// change goes to Edited with the field name. A multiline box is 14 px per line plus 8, so 4
  /// lines give 64.
  /// </summary>
  TextBox Box(string field, int left, int top, int width, int lines) {
    var box = new TextBox { Name = "shippingLabel" + field, Left = left, Top = top, Width = width, TabIndex = tabOrder++ };
    if (lines > 1) { box.Multiline = true; box.AcceptsReturn = true; box.WordWrap = true; box.ScrollBars = ScrollBars.Vertical; box.Height = 14 * lines + 8; }
    box.TextChanged += (sender, e) => Edited(field);
    editor.Controls.Add(box); boxes[field] = box;
    return box;
  }

  /// <summary>
  /// A multiline row advances by the box height plus 4, and a single line by a fixed 26. Example: a
  /// 3-line address box is 50 high, so the next row starts 54 lower.
  /// </summary>
  int Row(string field, string text, int y, int lines, int width) {
    Caption(text, y); TextBox box = Box(field, 118, y, width, lines);
    return y + (lines > 1 ? box.Height + 4 : 26);
  }

  // A short field can share its row. Without a given width the caption is measured by its
  // own text; a right edge stretches the box up to it.
  int Beside(string field, string text, int y, int left, int captionWidth, int rightEdge) {
    if (captionWidth == 0) captionWidth = Wide(text, Font) + 12;
    editor.Controls.Add(new Label { Text = text, Left = left, Top = y + 3, Width = captionWidth, Height = 18, UseMnemonic = false });
    int boxLeft = left + captionWidth + 2;
    // The box runs from after the caption to rightEdge, at least 44 wide, or is exactly 44 without
    // a right edge. Example: left 238 with a 40 px caption gives boxLeft 280 and width 388 - 280 =
    // 108. The box's right edge is returned so another field can follow it.
    return Box(field, boxLeft, y, rightEdge > 0 ? Math.Max(44, rightEdge - boxLeft) : 44, 1).Right;
  }

  /// <summary>
  /// Saved customers need both the plan feature and the employee right.
  /// </summary>
  static bool CustomersAllowed() {
    return PlanAccess.Has("customers") && EmployeeAccess.Has("customers.read");
  }

  /// <summary>
  /// Copies fits its header. Reference fits the widest of its header and the first 50 rows, capped
  /// at 45% of the width left beside Copies and kept to at least 30. ItemName fills the rest.
  /// Example: client 250 and copies 40 cap Reference at (250 - 40 - 14) * 45 / 100 = 88.
  /// </summary>
  void FitListColumns() {
    if (grid.Columns.Count == 0) return;
    Font headingFont = grid.Font;
    int reference = Wide(grid.Columns["Reference"].HeaderText, headingFont);
    int copies = Wide(grid.Columns["Copies"].HeaderText, headingFont);
    for (int r = 0; r < Math.Min(grid.Rows.Count, 50); r++)
      reference = Math.Max(reference, Wide(Convert.ToString(grid.Rows[r].Cells["Reference"].Value) ?? "", headingFont));
    int client = Math.Max(120, grid.ClientSize.Width);
    grid.Columns["Copies"].Width = copies + 14;
    grid.Columns["Reference"].Width = Math.Max(30, Math.Min(reference + 14, (client - copies - 14) * 45 / 100));
  }

  /// <summary>
  /// The current row clamped into range, or 0 when there is no current row. With no rows it is also
  /// 0, so callers check Rows.Count before using it.
  /// </summary>
  int Index { get { return grid.CurrentRow == null ? 0 : Math.Max(0, Math.Min(grid.Rows.Count - 1, grid.CurrentRow.Index)); } }

  // Errors are shown in the status line rather than in a message box.
  void Run(Action action) { try { action(); } catch (Exception error) { held = false; Problem(error); } }

  /// <summary>
  /// Shows the error text in red in the status line.
  /// </summary>
  void Problem(Exception error) {
    status.ForeColor = Color.Firebrick; status.Text = error.Message;
  }

  /// <summary>
  /// Clears any held printing error, so a new page count or a new error replaces it.
  /// </summary>
  void Redraw() {
    if (withdrawn) return;
    held = false;
    Run(ShowSelected);
  }

  /// <summary>
  /// A failure sets held, so its message outlives the next preview refresh. After a successful
  /// action, a previously held error gives way to the page count.
  /// </summary>
  void Printing(Action action) {
    try { action(); }
    catch (Exception error) { held = true; Problem(error); return; }
    if (held && !withdrawn) {
      held = false;
      CountPages();
    }
  }

  /// <summary>
  /// The page count shown in plain colour, taken from TotalPages.
  /// </summary>
  void CountPages() {
    status.ForeColor = SystemColors.ControlText;
    status.Text = ShippingLabelText.Pages(TotalPages());
  }

  /// <summary>
  /// The store's read right, then the optional guard; either may throw. It runs at the start of
  /// every render, read, print and access check.
  /// </summary>
  void RequireRead() {
    InventoryScanBatch.RequireRead(ims);
    if (sourceGuard != null) sourceGuard();
  }
  // A change of selection and a change of the current cell arrive as separate events;
  // the index guard loads each row only once.
  void RowChanged() {
    if (loading || withdrawn || grid.Rows.Count == 0 || Index == loadedRow) return;
    LoadRow(); Redraw();
  }
  /// <summary>
  /// An empty cell reads as "".
  /// </summary>
  string Cell(int row, string field) { return Convert.ToString(grid.Rows[row].Cells[field].Value, CultureInfo.InvariantCulture) ?? ""; }

  /// <summary>
  /// Runs under loading, so TextChanged from the boxes reaches Edited and returns without writing
  /// back. The previous flag is restored, so nested loads do not clear it early.
  /// </summary>
  void LoadRow() {
    if (withdrawn || grid.Rows.Count == 0) return;
    bool old = loading; loading = true;
    try {
      loadedRow = Index;
      foreach (var pair in boxes) {
        string value = Cell(loadedRow, pair.Key);
        // The grid holds bare line feeds; a multiline box shows them as CR LF.
        if (pair.Value.Multiline) value = value.Replace("\r\n", "\n").Replace("\n", "\r\n");
        if (pair.Value.Text != value) pair.Value.Text = value;
      }
      ShowCustomer();
    }
    finally { loading = old; }
  }

  /// <summary>
  /// Box text is stored with bare line feeds. An edit to a recipient field resyncs the picker to
  /// the saved customer that now matches, or to the placeholder.
  /// </summary>
  void Edited(string field) {
    if (loading || withdrawn || grid.Rows.Count == 0) return;
    Put(field, boxes[field].Text.Replace("\r\n", "\n"));
    if (field.StartsWith("Recipient", StringComparison.Ordinal)) ShowCustomer();
    Redraw();
  }

  /// <summary>
  /// While the shared-parties box is checked, party fields go to every row and other fields only to
  /// the current row. The writing flag makes CellValueChanged ignore these writes.
  /// </summary>
  void Put(string field, string value) {
    bool all = same != null && same.Checked && Array.IndexOf(Parties, field) >= 0;
    bool old = writing; writing = true;
    try {
      if (all) foreach (DataGridViewRow row in grid.Rows) row.Cells[field].Value = value;
      else grid.Rows[Index].Cells[field].Value = value;
    } finally { writing = old; }
  }

  /// <summary>
  /// Every row is compared with row 0, so a single row counts as alike.
  /// </summary>
  bool PartiesAlike() {
    for (int r = 1; r < grid.Rows.Count; r++)
      foreach (string field in Parties) if (Cell(r, field) != Cell(0, field)) return false;
    return true;
  }

  /// <summary>
  /// Copies each party field of row from to all rows, under the writing flag.
  /// </summary>
  void CopyParties(int from) {
    bool old = writing; writing = true;
    try { foreach (string field in Parties) { string value = Cell(from, field); foreach (DataGridViewRow row in grid.Rows) row.Cells[field].Value = value; } }
    finally { writing = old; }
  }

  /// <summary>
  /// The placeholder, a loading pass or an empty grid only resyncs the display. Otherwise the
  /// customer's three fields go through Put, reaching all rows when parties are shared, and the
  /// boxes are reloaded.
  /// </summary>
  void TakeCustomer() {
    var saved = customer.SelectedItem as SavedCustomer;
    if (loading || withdrawn || saved == null || grid.Rows.Count == 0) { ShowCustomer(); return; }
    Put("RecipientCompany", saved.Name); Put("RecipientAddress", saved.Address);
    Put("RecipientPhone", saved.Phone);
    LoadRow(); Redraw();
  }

  /// <summary>
  /// Selects the first saved customer whose name, address and phone all equal the current row's
  /// recipient, or the placeholder 0. The address is normalised to bare line feeds, the form
  /// SavedCustomer keeps.
  /// </summary>
  void ShowCustomer() {
    if (customer == null || customer.Items.Count == 0 || withdrawn || grid.Rows.Count == 0) return;
    int i = Index;
    int selected = 0;
    string company = Cell(i, "RecipientCompany");
    string address = Cell(i, "RecipientAddress").Replace("\r\n", "\n");
    string phone = Cell(i, "RecipientPhone");
    for (int c = 1; c < customer.Items.Count && selected == 0; c++) {
      var saved = customer.Items[c] as SavedCustomer;
      if (saved != null && saved.Name == company && saved.Address == address && saved.Phone == phone)
        selected = c;
    }
    if (customer.SelectedIndex != selected) customer.SelectedIndex = selected;
  }

  // Clearing is loading-guarded, so the emptied list is not read as a choice.
  void ClearCustomers() {
    if (customer == null) return;
    bool old = loading; loading = true;
    try {
      customer.Items.Clear();
      customer.Visible = false;
      customerCaption.Visible = false;
    } finally { loading = old; }
  }

  /// <summary>
  /// A comma is taken as the decimal point, so "1,5" is parsed as "1.5". Any FormatException from
  /// the parse is replaced by the localised message.
  /// </summary>
  static decimal Number(string text) {
    try { return StocktakeSessions.CountNumber((text ?? "").Trim().Replace(',', '.')); }
    catch (FormatException) { throw new FormatException(T("badQuantity")); }
  }

  /// <summary>
  /// The language and format from the combos are applied to each label read. Strings are copied as
  /// they are, except that Weight is trimmed, and Quantity goes through Number. Other fields are
  /// trimmed and parsed with NumberStyles.None, so "-1" or "1,000" fail. Validate runs last.
  /// </summary>
  void ReadRow(int i) {
    ShippingLabelModel model = labels[i];
    model.Language = ShippingLabelModel.Languages[Math.Max(0, language.SelectedIndex)];
    model.Format = format.SelectedIndex == 1 ? "Code128" : "QR";
    foreach (string field in Fields) {
      string value = Cell(i, field);
      FieldInfo info = typeof(ShippingLabelModel).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance);
      if (info.FieldType == typeof(string)) info.SetValue(model, field == "Weight" ? value.Trim() : value);
      else if (field == "Quantity") model.Quantity = Number(value);
      else { int count; if (!int.TryParse(value.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out count)) throw new FormatException(T(field == "Copies" ? "badCopies" : "badCarton")); info.SetValue(model, count); }
    }
    model.Validate();
  }

  static Exception Named(int index, Exception error) {
    // A lost access right is passed on as it is; any other error names the label.
    if (error is UnauthorizedAccessException) return error;
    // Labels are numbered from 1 in the message.
    return new InvalidOperationException(F("labelN", index + 1, error.Message), error);
  }

  /// <summary>
  /// Reads every row, and the first failure names its label. The copy total is summed as long and
  /// must not exceed 1000.
  /// </summary>
  void ReadGrid() {
    RequireRead();
    grid.EndEdit();
    for (int i = 0; i < labels.Count; i++) { try { ReadRow(i); } catch (Exception error) { throw Named(i, error); } }
    if (labels.Sum(l => (long)l.Copies) > 1000) throw new ArgumentException(T("tooMany"));
  }

  // The largest density up to 300 dpi at which the 100 x 150 mm label fits the preview.
  int PreviewDpi() {
    // The usable size excludes the padding. The start value is the density at which 150 mm fills
    // the height or 100 mm the width. Example: inner 400 x 600 gives min(67.7, 152.4), floored to
    // 67. The loop then steps down while the rounded pixel size overflows, but never below 24.
    int innerHeight = preview.ClientSize.Height - preview.Padding.Vertical;
    int innerWidth = preview.ClientSize.Width - preview.Padding.Horizontal;
    int fit = Math.Max(24, Math.Min(300, (int)Math.Floor(Math.Min(innerHeight * 25.4 / 150.0, innerWidth * 25.4 / 100.0))));
    while (fit > 24 && ((int)Math.Round(150M * fit / 25.4M) > innerHeight
                    || (int)Math.Round(100M * fit / 25.4M) > innerWidth)) fit--;
    return fit;
  }

  // Below 96 dpi the label is rendered at a multiple of the density and scaled down.
  internal static Bitmap PreviewPicture(ShippingLabelModel model, int dpi) {
    // At 96 dpi or more, the label is rendered directly, capped at 300.
    if (dpi >= 96) return model.Render(Math.Min(300, dpi));
    dpi = Math.Max(24, dpi);
    // The step is the smallest multiple that reaches 96 dpi. Example: 40 dpi uses step 3, renders
    // at 120 and shrinks to 157 x 236 px. TileFlipXY makes the filter sample mirrored pixels at
    // the borders.
    int step = (int)Math.Ceiling(96.0 / dpi);
    using (Bitmap full = model.Render(dpi * step)) {
      Bitmap small = new Bitmap((int)Math.Round(100M * dpi / 25.4M), (int)Math.Round(150M * dpi / 25.4M));
      small.SetResolution(dpi, dpi);
      try {
        using (Graphics graphics = Graphics.FromImage(small))
        using (ImageAttributes attributes = new ImageAttributes()) {
          attributes.SetWrapMode(WrapMode.TileFlipXY);
          graphics.Clear(Color.White);
          graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
          graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
          graphics.DrawImage(full, new Rectangle(0, 0, small.Width, small.Height),
                             0, 0, full.Width, full.Height, GraphicsUnit.Pixel, attributes);
        }
        return small;
      } catch {
        small.Dispose(); throw;
      }
    }
  }

  // The status line grows to its wrapped text, at least three lines, and the panel with it.
  // A size change made while fitting is fitted again.
  void FitStatus() {
    if (fitting) { refit = true; return; }
    fitting = true;
    try {
      // At most three passes. refit is set when the height changes below trigger a nested call.
      // The height is at least three lines plus 3 px.
      for (int depth = 0; depth < 3; depth++) {
        refit = false;
        int wanted = Math.Max(3 * status.Font.Height + 3,
          status.GetPreferredSize(new Size(Math.Max(60, nav.ClientSize.Width), 0)).Height + 2);
        if (status.Height != wanted) status.Height = wanted;
        if (nav.Height != status.Top + wanted + 2) nav.Height = status.Top + wanted + 2;
        if (!refit) break;
      }
    } finally { fitting = false; refit = false; }
  }

  void ClearPreview() {
    Image image = preview.Image;
    if (image == null) return;
    // The image is detached before it is disposed.
    preview.Image = null; image.Dispose();
  }

  /// <summary>
  /// Counts from the grid text, so unsaved edits are included. A cell that is not a whole number
  /// from 1 to 100 falls back to the copies last read into the model. Example: "3" counts 3, and
  /// "abc" counts labels[i].Copies.
  /// </summary>
  int TotalPages() {
    int pages = 0;
    for (int i = 0; i < grid.Rows.Count; i++) { int c; pages += int.TryParse(Cell(i, "Copies").Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out c) && c >= 1 && c <= 100 ? c : labels[i].Copies; }
    return pages;
  }

  /// <summary>
  /// The caption and navigation buttons are updated before the read, so they are right even when
  /// reading fails. The new image is assigned before the old one is disposed. The page count is
  /// shown unless a printing error is held.
  /// </summary>
  void ShowSelected() {
    RequireRead();
    if (labels.Count == 0) return;
    int i = Index;
    caption.Text = F("caption", i + 1, labels.Count);
    previous.Enabled = i > 0; next.Enabled = i < labels.Count - 1;
    try {
      ReadRow(i);
      int dpi = PreviewDpi();
      Image old = preview.Image;
      preview.Image = PreviewPicture(labels[i], dpi); shownDpi = dpi;
      if (old != null) old.Dispose();
    } catch (Exception error) {
      ClearPreview(); throw Named(i, error);
    }
    if (!held) CountPages();
  }

  void SelectRow(int index) {
    // CurrentCell is assigned only on a change; RowChanged is called either way, and its
    // index guard returns at once when the row is already loaded.
    DataGridViewColumn first = grid.Columns.GetFirstColumn(DataGridViewElementStates.Visible);
    if (first == null || index < 0 || index >= grid.Rows.Count) return;
    if (grid.CurrentCell == null || grid.CurrentCell.RowIndex != index)
      grid.CurrentCell = grid.Rows[index].Cells[first.Index];
    RowChanged();
  }

  /// <summary>
  /// The index is clamped, so at either end the selection stays put.
  /// </summary>
  void MoveLabel(int direction) { if (grid.Rows.Count > 0) SelectRow(Math.Max(0, Math.Min(labels.Count - 1, Index + direction))); }

  /// <summary>
  /// Reads like ReadGrid, but a failing row is also selected. Each label is then rendered at 300
  /// dpi and discarded, so rendering errors surface before any dialog opens.
  /// </summary>
  void Preflight() {
    RequireRead();
    grid.EndEdit();
    for (int i = 0; i < labels.Count; i++) {
      try { ReadRow(i); } catch (Exception error) { throw Wrong(i, error); }
    }
    if (labels.Sum(l => (long)l.Copies) > 1000) throw new ArgumentException(T("tooMany"));
    for (int i = 0; i < labels.Count; i++)
      try { using (labels[i].Render(300)) { } } catch (Exception error) { throw Wrong(i, error); }
  }

  // Same recognition as Named: a lost access right does not select the row being edited.
  Exception Wrong(int i, Exception error) {
    if (!(error is UnauthorizedAccessException)) SelectRow(i);
    return Named(i, error);
  }

  // Each label is checked against the printer's page bounds and printable area.
  void PreflightPrinter() {
    RequireRead();
    // Each label rendered at 300 dpi goes to PrintTarget with the page bounds and area. The result
    // is discarded, so only whether it throws matters.
    PageSettings settings = document.DefaultPageSettings;
    Rectangle bounds = Ask("Bounds", () => settings.Bounds);
    RectangleF area = Ask("PrintableArea", () => settings.PrintableArea);
    for (int i = 0; i < labels.Count; i++) {
      try {
        using (Bitmap image = labels[i].Render(300))
          ShippingLabelModel.PrintTarget(image, bounds, area);
      } catch (Exception error) { throw Named(i, error); }
    }
  }

  /// <summary>
  /// At most 1000 x 800, shrunk to fit the working area, then passed to the optional callback and
  /// to Quiet.Place with this form.
  /// </summary>
  internal PrintPreviewDialog PreviewWindow(Rectangle area) {
    var dialog = new PrintPreviewDialog { Text = T("printPreviewTitle"), Width = Math.Min(1000, area.Width),
      Height = Math.Min(800, area.Height), StartPosition = FormStartPosition.CenterScreen };
    if (ExcludeFromTextSize != null) ExcludeFromTextSize(dialog);
    Quiet.Place(dialog, this);
    return dialog;
  }

  /// <summary>
  /// Printer and Win32 failures are translated as in Ask.
  /// </summary>
  void Send() {
    try { document.Print(); }
    catch (InvalidPrinterException error) { throw Unusable(error); }
    catch (Win32Exception error) {
      // Error 1223 is the user cancelling the driver's dialog; it is not reported.
      if (error.NativeErrorCode == 1223) return;
      throw Unusable(error);
    }
  }

  /// <summary>
  /// Draws without smoothing, as for a real printer.
  /// </summary>
  internal static void DrawPrintedLabel(Graphics graphics, Bitmap image,
                                        Rectangle pageBounds,
                                        RectangleF printableArea,
                                        float hardMarginX, float hardMarginY) {
    DrawPrintedLabel(graphics, image, pageBounds, printableArea,
                     hardMarginX, hardMarginY, false);
  }

  internal static void DrawPrintedLabel(Graphics graphics, Bitmap image,
                                        Rectangle pageBounds,
                                        RectangleF printableArea,
                                        float hardMarginX, float hardMarginY,
                                        bool smooth) {
    // The margins must be finite and non-negative before they are applied. The Graphics state is
    // saved and restored, so the caller's transform and modes are unchanged.
    RectangleF target = ShippingLabelModel.PrintTarget(image, pageBounds, printableArea);
    if (float.IsNaN(hardMarginX) || float.IsNaN(hardMarginY) ||
        float.IsInfinity(hardMarginX) || float.IsInfinity(hardMarginY) ||
        hardMarginX < 0 || hardMarginY < 0)
      throw new InvalidOperationException(T("printerMargins"));
    GraphicsState state = graphics.Save();
    try {
      // The hard margins move the Graphics origin left and up by the same amount.
      graphics.TranslateTransform(-hardMarginX, -hardMarginY);
      // The preview is drawn smoothly; the printer gets the pixels unchanged.
      graphics.InterpolationMode = smooth
        ? InterpolationMode.HighQualityBicubic : InterpolationMode.NearestNeighbor;
      // Half places pixel centres at half offsets, keeping image pixels aligned with the target
      // rectangle.
      graphics.PixelOffsetMode = PixelOffsetMode.Half;
      graphics.DrawImage(image, target);
    } finally { graphics.Restore(state); }
  }

  /// <summary>
  /// Walks the labels, subtracting each copy count. Example: with copies 2 and 3, page 3 passes the
  /// first label (3 - 2 = 1) and lands on label 1. A page beyond the total throws.
  /// </summary>
  int PageModel(int at) {
    for (int i = 0; i < labels.Count; i++) { if (at < labels[i].Copies) return i; at -= labels[i].Copies; }
    throw new InvalidOperationException("Invalid shipping print page.");
  }

  // Clamping takes a window bigger than the area back to its left and top.
  internal static Point Inside(Rectangle window, Rectangle area) {
    // Example: a window 300 wide at left 900 in an area spanning 0–1000 moves to 700. A window
    // 1200 wide goes to -200 and is then clamped to 0.
    int left = window.Left;
    int top = window.Top;
    if (left + window.Width > area.Right) left = area.Right - window.Width;
    if (left < area.Left) left = area.Left;
    if (top + window.Height > area.Bottom) top = area.Bottom - window.Height;
    if (top < area.Top) top = area.Top;
    return new Point(left, top);
  }

  void KeepOnScreen() {
    // A window being resized, hidden, minimized, maximized or parked far off screen is left alone.
    if (sizing || !Visible || WindowState != FormWindowState.Normal || Left <= -2000 || Top <= -2000) return;
    Point placed = Inside(Bounds, Screen.FromControl(this).WorkingArea);
    if (placed != Location) Location = placed;
  }

  /// <summary>
  /// A call from another thread is marshalled only once the handle exists, and is dropped
  /// otherwise. A failed read check empties the grid, labels and boxes, disables the controls and
  /// closes the form.
  /// </summary>
  void AccessChanged(object sender, EventArgs e) {
    if (IsDisposed) return;
    // Change events may come from other threads; they are handled on the UI thread.
    if (InvokeRequired) {
      if (IsHandleCreated) BeginInvoke(new Action(() => AccessChanged(sender, e)));
      return;
    }
    bool allowed = true;
    try { RequireRead(); } catch { allowed = false; }
    if (!allowed) {
      // Without access the form is emptied and closed.
      withdrawn = true; print.Enabled = pages.Enabled = previous.Enabled = next.Enabled = language.Enabled = format.Enabled = false;
      ClearPreview();
      status.Text = ""; caption.Text = "";
      grid.Rows.Clear(); labels.Clear(); count.Text = F("labelsCount", 0);
      foreach (TextBox box in boxes.Values) { box.Text = ""; box.Enabled = false; }
      ClearCustomers();
      if (same != null) same.Enabled = false; Close(); return;
    }
    // Without customer access the saved customers are cleared; the labels stay open.
    if (customer != null && customer.Items.Count > 0 && !CustomersAllowed()) ClearCustomers();
  }

  /// <summary>
  /// Sets the grid's column order and the order in which ReadRow reads fields. Each name must match
  /// a non-public instance field of ShippingLabelModel.
  /// </summary>
  static readonly string[] Fields = new[] { "SenderCompany", "SenderAddress", "RecipientCompany", "RecipientAddress", "ItemName", "Reference", "Brand", "Quantity", "Carton", "Cartons", "Document", "Copies", "SenderPhone", "RecipientPhone", "Weight", "Note" };
  /// <summary>
  /// The sender and recipient fields that are shared across rows while the same-parties box is
  /// checked.
  /// </summary>
  static readonly string[] Parties = new[] { "SenderCompany", "SenderAddress", "SenderPhone", "RecipientCompany", "RecipientAddress", "RecipientPhone" };

  /// <summary>
  /// The name and phone are reduced to one line, and the address to at most five lines with bare
  /// line feeds, so ShowCustomer can compare them with grid text. ToString gives the text shown in
  /// the list.
  /// </summary>
  sealed class SavedCustomer {
    internal readonly string Name, Address, Phone;
    internal SavedCustomer(ImsCustomer customer) {
      Name = ShippingLabelModel.OneLine(customer.Name);
      Address = ShippingLabelModel.AtMostLines(customer.Address, 5).Replace("\r\n", "\n");
      Phone = ShippingLabelModel.OneLine(customer.Phone);
    }
    public override string ToString() { return Name; }
  }
  // A plain ComboBox reports each arrow-key move in its list. The picker takes a customer only
  // when a choice is committed, the list closes on a new entry, or Enter is pressed.
  sealed class CustomerPicker: ComboBox {
    /// <summary>
    /// Take is called when a customer is chosen; Settle resyncs the display with the current row.
    /// </summary>
    internal Action Take, Settle;
    bool open, taken, cancelled;
    int openedAt;
    void Choose() { if (Take != null) Take(); }
    void ShowLabel() { if (Settle != null) Settle(); }
    /// <summary>
    /// Remembers the index at opening and resets the taken and cancelled flags.
    /// </summary>
    protected override void OnDropDown(EventArgs e) {
      open = true; taken = cancelled = false; openedAt = SelectedIndex; base.OnDropDown(e);
    }
    /// <summary>
    /// A commit while the list is open takes the customer at once; taken stops the close from
    /// taking it again.
    /// </summary>
    protected override void OnSelectionChangeCommitted(EventArgs e) {
      base.OnSelectionChangeCommitted(e);
      if (open) { taken = true; Choose(); }
    }
    /// <summary>
    /// On close, a customer is taken only when none was taken or cancelled and the index has moved
    /// since opening; otherwise the display is resynced.
    /// </summary>
    protected override void OnDropDownClosed(EventArgs e) {
      bool chosen = open && !taken && !cancelled && SelectedIndex != openedAt;
      open = false;
      base.OnDropDownClosed(e);
      if (chosen) Choose(); else ShowLabel();
    }
    /// <summary>
    /// Handled only for Enter without modifiers while the list is closed.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e) {
      base.OnKeyDown(e);
      if (e.KeyCode != Keys.Return || e.Modifiers != Keys.None || open) return;
      // Enter on the closed list takes the selected customer.
      e.Handled = e.SuppressKeyPress = true;
      Choose();
    }
    /// <summary>
    /// Leaving resyncs the display, so an uncommitted arrow-key move is not left showing.
    /// </summary>
    protected override void OnLeave(EventArgs e) { base.OnLeave(e); if (!open) ShowLabel(); }
    protected override void OnMouseWheel(MouseEventArgs e) {
      base.OnMouseWheel(e);
      var handled = e as HandledMouseEventArgs;
      // Inside its popup, the wheel is the list's; on the closed combo it scrolls the editor.
      if (open || handled == null) return;
      handled.Handled = true;
      var host = Parent as ScrollableControl;
      if (host == null || !host.VerticalScroll.Visible) return;
      // AutoScrollPosition reads as negative and is set as positive. Subtracting Delta moves the
      // view by the wheel amount: +120 scrolls up 120 px, stopping at 0.
      host.AutoScrollPosition = new Point(-host.AutoScrollPosition.X,
        Math.Max(0, -host.AutoScrollPosition.Y - e.Delta));
    }
    // A list dismissed without a choice sends a reflected CBN_SELENDCANCEL notification;
    // it is recorded so DropDownClosed does not treat it as a choice.
    protected override void WndProc(ref Message m) {
      // The notification code is the high word of WParam.
      const int WM_REFLECT_COMMAND = 0x2111, CBN_SELENDCANCEL = 10;
      if (m.Msg == WM_REFLECT_COMMAND && (((int)(long)m.WParam >> 16) & 0xffff) == CBN_SELENDCANCEL)
        cancelled = true;
      base.WndProc(ref m);
    }
  }
}
}
