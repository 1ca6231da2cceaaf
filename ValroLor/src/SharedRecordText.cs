/*
 * Supplies localized interface text and a dialog that either publishes one register of records to
 * a shared file or opens such a file read-only. SharedRecordText picks each string from a word
 * list by the index L.Cur, and turns field names and SharedRecordScope values into column and
 * register labels. SharedRecordForm publishes through SharedRecordSnapshot.Publish when it is
 * given an ImsStore; without one it opens through SharedRecordSnapshot.Open and shows the rows in
 * a virtual grid. In open mode the opened snapshot, the filtered rows and a one-second timer share
 * state, and the timer or a failed refresh calls Forget to drop the data once reading is no longer
 * allowed.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using System.IO;
namespace ValroLor {
/// <summary>
/// Each property builds its text on every read, so a change of L.Cur shows up the next time the
/// text is fetched, without rebuilding anything.
/// </summary>
internal static class SharedRecordText {
    /// <summary>
    /// Returns the word at position L.Cur and falls back to the first word when the index is
    /// negative or past the end. For example, L.Cur 2 picks the third entry, and L.Cur 9 on a
    /// seven-word list picks the first.
    /// </summary>
    static string T(params string[] words) { return words[L.Cur >= 0 && L.Cur < words.Length ? L.Cur : 0]; }
    internal static string Publish { get { return T("Publish shared records…", "Publier des registres partagés…", "Publicar registros compartidos…", "Geteilte Unterlagen veröffentlichen…", "发布共享记录…", "Publicar registos partilhados…", "نشر سجلات مشتركة…"); } }
    internal static string Open { get { return T("Open shared records…", "Ouvrir des registres partagés…", "Abrir registros compartidos…", "Geteilte Unterlagen öffnen…", "打开共享记录…", "Abrir registos partilhados…", "فتح سجلات مشتركة…"); } }
    internal static string Access { get { return T("An active multi-PC plan and local employee access to this register are required. Only a local administrator can publish.", "Un forfait multi-PC actif et l’accès local au registre sont requis. Seul un administrateur local peut publier.", "Se requiere un plan multipuesto activo y permiso local para este registro. Solo un administrador local puede publicar.", "Ein aktiver Mehrplatz-Tarif und lokale Zugriffsrechte sind erforderlich. Nur lokale Administratoren können veröffentlichen.", "需要有效的多电脑套餐及本地员工的记录访问权限。仅本地管理员可发布。", "É necessário um plano ativo para vários PCs e acesso local ao registo. Só um administrador local pode publicar.", "يلزم اشتراك نشط لعدة أجهزة وإذن محلي لقراءة السجل. يقتصر النشر على المسؤول المحلي."); } }
    internal static string Invalid { get { return T("Check the shared file and its access code.", "Vérifiez le fichier partagé et son code d’accès.", "Compruebe el archivo compartido y su código.", "Prüfen Sie die Freigabedatei und ihren Zugangscode.", "请检查共享文件及其访问码。", "Verifique o ficheiro partilhado e o código de acesso.", "تحقق من الملف المشترك ورمز الوصول إليه."); } }
    internal static string TooLarge { get { return T("This register exceeds the shared file limit (50,000 rows or 16 MB).", "Ce registre dépasse la limite de 50 000 lignes ou 16 Mo.", "El registro supera el límite de 50.000 filas o 16 MB.", "Dieses Register überschreitet 50.000 Zeilen oder 16 MB.", "此记录超过 50,000 行或 16 MB 的限制。", "O registo excede o limite de 50 000 linhas ou 16 MB.", "يتجاوز السجل الحد الأقصى وهو ٥٠ ألف صف أو ١٦ ميغابايت."); } }
    internal static string Changed { get { return T("The shared file changed identity, register or version. Check the file and reopen the correct publication.", "L’identité, le registre ou la version a changé. Vérifiez le fichier et rouvrez la bonne publication.", "La identidad, el registro o la versión cambió. Verifique el archivo y vuelva a abrir la publicación correcta.", "Identität, Register oder Version haben sich geändert. Prüfen Sie die Datei und öffnen Sie die richtige Freigabe.", "共享文件的标识、类型或版本已改变。请检查并重新打开正确的文件。", "A identidade, o registo ou a versão mudou. Verifique o ficheiro e reabra a publicação correta.", "تغيّرت هوية الملف أو السجل أو الإصدار. تحقق من الملف وأعد فتح النسخة الصحيحة."); } }
    internal static string CompanyNeeded { get { return T("Set the company name in Company setup before publishing.", "Renseignez le nom de l’entreprise avant publication.", "Indique el nombre de la empresa antes de publicar.", "Tragen Sie vor der Freigabe den Firmennamen ein.", "请先设置公司名称。", "Indique o nome da empresa antes de publicar.", "أدخل اسم الشركة في إعداداتها قبل النشر."); } }
    internal static string Outside { get { return T("Choose a shared file outside the live business workspace.", "Choisissez un fichier partagé hors du dossier de travail actif.", "Elija un archivo compartido fuera del espacio de trabajo activo.", "Wählen Sie eine Datei außerhalb des aktiven Arbeitsordners.", "请选择当前工作区以外的共享文件。", "Escolha um ficheiro fora da pasta de trabalho ativa.", "اختر ملفاً مشتركاً خارج مجلد العمل الفعلي."); } }
    internal static string Code { get { return T("Access code", "Code d’accès", "Código de acceso", "Zugangscode", "访问码", "Código de acesso", "رمز الوصول"); } }
    internal static string NewCode { get { return T("Keep this code to publish updates. Give it separately to colleagues allowed to read this register. Each file contains one read-only register.", "Conservez ce code pour les mises à jour. Transmettez-le séparément aux collègues autorisés à lire ce registre. Chaque fichier contient un seul registre en lecture seule.", "Guarde este código para publicar cambios. Entréguelo por separado a los compañeros autorizados. Cada archivo contiene un registro de solo lectura.", "Bewahren Sie den Code für Aktualisierungen auf. Geben Sie ihn separat an berechtigte Kollegen weiter. Jede Datei enthält ein schreibgeschütztes Register.", "保留此码以发布更新。仅单独提供给获准查看的同事。每个文件仅包含一份只读记录。", "Guarde o código para publicar atualizações. Entregue-o em separado aos colegas autorizados. Cada ficheiro contém um registo só de leitura.", "احتفظ بالرمز لنشر التحديثات وأرسله بشكل منفصل إلى الزملاء المصرح لهم. يتضمن كل ملف سجلاً واحداً للقراءة فقط."); } }
    internal static string EnterCode { get { return T("Enter the code for this shared file.", "Saisissez le code de ce fichier partagé.", "Introduzca el código del archivo compartido.", "Geben Sie den Code der Freigabedatei ein.", "请输入此共享文件的访问码。", "Introduza o código deste ficheiro partilhado.", "أدخل رمز هذا الملف المشترك."); } }
    internal static string Register { get { return T("Register", "Registre", "Registro", "Register", "记录", "Registo", "السجل"); } }
    internal static string File { get { return T("Shared file", "Fichier partagé", "Archivo compartido", "Freigabedatei", "共享文件", "Ficheiro partilhado", "الملف المشترك"); } }
    internal static string Update { get { return T("Update an existing publication", "Mettre à jour une publication existante", "Actualizar una publicación existente", "Vorhandene Freigabe aktualisieren", "更新已有共享记录", "Atualizar uma publicação existente", "تحديث نسخة مشتركة موجودة"); } }
    internal static string FolderHint { get { return T("Choose a file in a folder your other PC already shares.", "Choisissez un fichier dans un dossier déjà partagé avec l’autre PC.", "Elija un archivo en una carpeta compartida con el otro PC.", "Wählen Sie eine Datei in einem Ordner, den der andere PC bereits erreichen kann.", "请选择另一台电脑已能访问的共享文件夹中的文件。", "Escolha um ficheiro numa pasta já partilhada com o outro PC.", "اختر ملفاً في مجلد مشترك يمكن الوصول إليه من الجهاز الآخر."); } }
    internal static string SourceChanged { get { return T("The records changed during publication. Try again.", "Les registres ont changé pendant la publication. Réessayez.", "Los registros cambiaron durante la publicación. Vuelva a intentarlo.", "Die Unterlagen wurden während der Freigabe geändert. Versuchen Sie es erneut.", "发布期间记录有更改。请重试。", "Os registos mudaram durante a publicação. Tente novamente.", "تغيرت السجلات أثناء النشر. أعد المحاولة."); } }
    /// <summary>
    /// Field names are matched after invariant lowercasing, so "On_Hand" and "on_hand" get the same
    /// label. Names that match no case fall through to LocalRecordsReader.FieldLabel.
    /// </summary>
    internal static string Column(string field) {
        switch(field.ToLowerInvariant()) {
        // The first three cases reuse labels looked up by key through L.T instead of local word
        // lists.
        case "on_hand": return L.T("phoneStockOnHand");
        case "number": return L.T("colNumber");
        case "brand": return L.T("colBrand");
        case "name": return T("Name", "Nom", "Nombre", "Name", "名称", "Nome", "الاسم");
        // Two field names share one label here, so they read the same in headers and in the
        // publish summary.
        case "no": case "workspace_record": return T("Record number", "Numéro de registre", "Número de registro", "Belegnummer", "记录编号", "Número de registo", "رقم السجل");
        case "type": return T("Type", "Type", "Tipo", "Typ", "类型", "Tipo", "النوع");
        case "date": return T("Date", "Date", "Fecha", "Datum", "日期", "Data", "التاريخ");
        case "status": return T("Status", "Statut", "Estado", "Status", "状态", "Estado", "الحالة");
        case "currency": return T("Currency", "Devise", "Moneda", "Währung", "货币", "Moeda", "العملة");
        case "supplier": return T("Supplier", "Fournisseur", "Proveedor", "Lieferant", "供应商", "Fornecedor", "المورد");
        case "originplace": return T("Origin", "Origine", "Origen", "Ursprung", "始发地", "Origem", "المنشأ");
        case "destplace": return T("Destination", "Destination", "Destino", "Ziel", "目的地", "Destino", "الوجهة");
        default: return LocalRecordsReader.FieldLabel(field);
        }
    }
    internal static string Published { get { return T("Published", "Publié", "Publicado", "Veröffentlicht", "发布时间", "Publicado", "تاريخ النشر"); } }
    internal static string Refresh { get { return T("Refresh", "Actualiser", "Actualizar", "Aktualisieren", "刷新", "Atualizar", "تحديث"); } }
    internal static string Search { get { return T("Search", "Rechercher", "Buscar", "Suchen", "搜索", "Pesquisar", "بحث"); } }
    internal static string Unavailable { get { return T("Refresh failed. Showing the last opened publication.", "Actualisation impossible. La dernière publication ouverte reste affichée.", "No se pudo actualizar. Se muestra la última publicación abierta.", "Aktualisierung fehlgeschlagen. Die zuletzt geöffnete Freigabe wird angezeigt.", "刷新失败，当前显示上次打开的版本。", "Não foi possível atualizar. É apresentada a última publicação aberta.", "تعذّر التحديث. تُعرض آخر نسخة فُتحت."); } }
    /// <summary>
    /// The default branch covers Shipments and any other value the enum may hold.
    /// </summary>
    internal static string Scope(SharedRecordScope scope) {
        switch(scope) {
        case SharedRecordScope.Stock: return T("Stock availability", "Disponibilité du stock", "Disponibilidad de existencias", "Lagerbestand", "可用库存", "Disponibilidade de stock", "المخزون المتاح");
        case SharedRecordScope.Sales: return T("Sales register", "Registre des ventes", "Registro de ventas", "Verkaufsregister", "销售记录", "Registo de vendas", "سجل المبيعات");
        case SharedRecordScope.Purchases: return T("Purchase orders", "Bons de commande", "Órdenes de compra", "Bestellungen", "采购订单", "Ordens de compra", "أوامر الشراء");
        default: return T("Shipments", "Expéditions", "Envíos", "Sendungen", "货运记录", "Expedições", "الشحنات");
        }
    }
}
/// <summary>
/// A non-null ImsStore puts the form in publish mode and null puts it in open mode. The two modes
/// build different controls, and Execute branches on the same test.
/// </summary>
internal sealed class SharedRecordForm : Form {
    readonly ImsStore writer;
    /// <summary>
    /// Null until the first successful open. Execute, the timer and the error handler all treat a
    /// non-null value as meaning that a publication is on display.
    /// </summary>
    SharedRecordSnapshot opened = null;
    readonly TextBox path = new TextBox { Name = "sharedFile", Dock = DockStyle.Fill };
    /// <summary>
    /// MaxLength caps what a user can type or paste. SetCodeMode and Execute still assign Text
    /// directly.
    /// </summary>
    readonly TextBox code = new TextBox { Name = "sharedCode", Dock = DockStyle.Fill, MaxLength = 64 };
    readonly ComboBox scope = new ComboBox { Name = "sharedRegister", Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
    readonly CheckBox update = new CheckBox { Name = "sharedUpdate", AutoSize = true };
    readonly Label summary = new Label { Name = "sharedIdentity", AutoSize = true, MaximumSize = new Size(900, 0) };
    readonly Label status = new Label { Name = "sharedStatus", AutoSize = true, MaximumSize = new Size(900, 0) };
    readonly Button go = new Button { Name = "sharedAction", AutoSize = true };
    readonly Button browse = new Button { Name = "sharedBrowse", Text = "…", Width = 36 };
    readonly TextBox query = new TextBox { Name = "sharedSearch", Dock = DockStyle.Fill };
    /// <summary>
    /// VirtualMode means the grid holds no cell data: each cell is fetched from selected through
    /// CellValueNeeded. Read-only mode and disabled clipboard copy keep the opened rows view-only
    /// inside the grid.
    /// </summary>
    readonly DataGridView rows = new DataGridView { Name = "sharedRows", Dock = DockStyle.Fill, ReadOnly = true, VirtualMode = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, ClipboardCopyMode = DataGridViewClipboardCopyMode.Disable, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
    /// <summary>
    /// Ticks once a second. The handler only acts while a snapshot is open.
    /// </summary>
    readonly Timer auth = new Timer { Interval = 1000 };
    /// <summary>
    /// The rows that pass the current search filter, indexed exactly as the grid rows. It starts
    /// empty so CellValueNeeded has something to check against before anything is opened.
    /// </summary>
    string[][] selected = new string[0][];
    internal SharedRecordForm(ImsStore publisher) {
        writer = publisher;
        bool publishing = writer != null;
        Text = publishing ? SharedRecordText.Publish : SharedRecordText.Open;
        StartPosition = FormStartPosition.CenterParent;
        MinimumSize = new Size(590, 325);
        Size = publishing ? new Size(720, 350) : new Size(900, 540);
        // When L.Cur is 6, the same index T uses for the seventh entry of each list, the whole
        // form switches to right-to-left layout.
        if(L.Cur == 6) { RightToLeft = RightToLeft.Yes; RightToLeftLayout = true; }
        var layout = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 3, Padding = new Padding(9) };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        int r = 0;
        layout.Controls.Add(LabelFor(SharedRecordText.File), 0, r);
        layout.Controls.Add(path, 1, r);
        layout.Controls.Add(browse, 2, r++);
        browse.AccessibleName = Text;
        browse.Click += delegate {
            // Publishing uses a save dialog without an overwrite prompt so that an existing file
            // can be chosen for an update. Opening requires the file to exist already.
            using(FileDialog picker = publishing ? (FileDialog)new SaveFileDialog { OverwritePrompt = false } : new OpenFileDialog { CheckFileExists = true }) {
                picker.Filter = "Harbor Ledger (*.kkshare)|*.kkshare"; picker.AddExtension = true; picker.DefaultExt = "kkshare";
                // In publish mode, picking a file that already exists ticks the update box. That
                // in turn runs SetCodeMode and asks for the existing code instead of generating a
                // new one.
                if(picker.ShowDialog(this) == DialogResult.OK) { path.Text = picker.FileName; if(publishing) update.Checked = File.Exists(picker.FileName); }
            }
        };
        if(publishing) {
            update.Text = SharedRecordText.Update;
            layout.Controls.Add(update, 1, r++);
            layout.Controls.Add(LabelFor(SharedRecordText.Register), 0, r);
            layout.Controls.Add(scope, 1, r++);
            // Only the scopes that SharedRecordSnapshot.Allowed accepts are offered. If none pass,
            // the list stays empty and the action button is disabled just below.
            foreach(SharedRecordScope value in Enum.GetValues(typeof(SharedRecordScope)))
                if(SharedRecordSnapshot.Allowed(value, true)) scope.Items.Add(new Choice(value));
            scope.SelectedIndexChanged += delegate {
                var choice = scope.SelectedItem as Choice;
                // Fields is indexed by the enum's integer value. The summary previews the columns
                // the chosen register will hold, joined by " · ".
                if(choice != null) summary.Text = string.Join(" · ", SharedRecordSnapshot.Fields[(int)choice.Scope].Select(SharedRecordText.Column).ToArray());
            };
            // Selecting the first item raises SelectedIndexChanged, so the summary is filled
            // before the form is shown.
            if(scope.Items.Count > 0) scope.SelectedIndex = 0;
            go.Enabled = scope.Items.Count > 0;
            update.CheckedChanged += delegate { SetCodeMode(); };
            // Runs once so the code box starts in new-publication mode, with a generated read-only
            // code.
            SetCodeMode();
        } else { code.UseSystemPasswordChar = true; status.Text = SharedRecordText.EnterCode; }
        // The file path and the code always stay left-to-right, even when the form itself is
        // right-to-left.
        code.RightToLeft = path.RightToLeft = RightToLeft.No;
        layout.Controls.Add(LabelFor(SharedRecordText.Code), 0, r);
        layout.Controls.Add(code, 1, r++);
        go.Text = Text;
        layout.Controls.Add(go, 1, r++);
        Span(layout, summary, r++);
        Span(layout, status, r++);
        if(!publishing) {
            layout.Controls.Add(LabelFor(SharedRecordText.Search), 0, r);
            layout.Controls.Add(query, 1, r++);
            Controls.Add(rows);
            query.TextChanged += delegate { ApplyFilter(); };
        }
        Controls.Add(layout);
        // Pressing Enter runs the same action as clicking the button.
        AcceptButton = go;
        // The bounds checks leave a cell empty when a row has fewer values than there are columns,
        // or when the grid asks for a row index past the end of selected.
        rows.CellValueNeeded += delegate(object sender, DataGridViewCellValueEventArgs e) { if(e.RowIndex >= 0 && e.RowIndex < selected.Length && e.ColumnIndex >= 0 && e.ColumnIndex < selected[e.RowIndex].Length) e.Value = selected[e.RowIndex][e.ColumnIndex]; };
        go.Click += delegate { Execute(); };
        // Once an open publication can no longer be read, the data is cleared before the form
        // closes, so nothing stays in memory.
        auth.Tick += delegate { if(opened != null && !CanStillRead()) { Forget(); Close(); } };
        // The permission check runs only in open mode and starts only after the form is first
        // shown.
        Shown += delegate { if(!publishing) auth.Start(); };
    }
    static void Span(TableLayoutPanel panel, Control control, int row) { panel.Controls.Add(control, 0, row); panel.SetColumnSpan(control, 3); }
    static Label LabelFor(string name) { return new Label { Text = name, AutoSize = true, Anchor = AnchorStyles.Left }; }
    /// <summary>
    /// Update mode unlocks and masks the code box so the existing code can be typed in.
    /// New-publication mode fills it with a fresh code from SharedRecordSnapshot.NewCode and locks
    /// it. Each call replaces the code text.
    /// </summary>
    void SetCodeMode() {
        code.ReadOnly = !update.Checked;
        code.UseSystemPasswordChar = update.Checked;
        code.Text = update.Checked ? "" : SharedRecordSnapshot.NewCode();
        status.Text = SharedRecordText.FolderHint + " " + (update.Checked ? SharedRecordText.EnterCode : SharedRecordText.NewCode);
    }
    /// <summary>
    /// Any exception thrown while checking counts as lost access, so callers get a plain false and
    /// never an error.
    /// </summary>
    bool CanStillRead() { try { return opened != null && opened.CanRead(); } catch { return false; } }
    /// <summary>
    /// The ComboBox shows items through ToString, so each entry displays its localized register
    /// name while keeping the enum value for Execute.
    /// </summary>
    sealed class Choice {
        internal readonly SharedRecordScope Scope;
        internal Choice(SharedRecordScope scope) { Scope = scope; }
        public override string ToString() { return SharedRecordText.Scope(Scope); }
    }
    void Execute() {
        try {
            if(writer != null) {
                var choice = scope.SelectedItem as Choice;
                // A missing choice is raised as an access error so that it reaches the catch below
                // and shows the Access text in the status line.
                if(choice == null) throw new UnauthorizedAccessException(SharedRecordText.Access);
                // The update flag decides whether Publish treats the code as an existing one or as
                // the new one for this file. The publish time is taken in UTC.
                SharedRecordSnapshot published = SharedRecordSnapshot.Publish(writer, choice.Scope, path.Text, code.Text, DateTime.UtcNow, update.Checked);
                summary.Text = Identity(published);
                status.Text = update.Checked ? SharedRecordText.Published : SharedRecordText.NewCode;
                // After a first publication, later clicks must update the same file with the same
                // code.
                if(!update.Checked) {
                    string value = code.Text;
                    // Setting update.Checked fires SetCodeMode, which clears the code box. The
                    // generated code is saved beforehand and put back, then left unmasked and
                    // locked so it can still be read and passed on.
                    update.Checked = true; code.Text = value; code.UseSystemPasswordChar = false; code.ReadOnly = true;
                    status.Text = SharedRecordText.NewCode;
                }
            } else {
                // The snapshot currently on display is passed along, and it is null on the first
                // open.
                SharedRecordSnapshot next = SharedRecordSnapshot.Open(path.Text, code.Text, opened);
                // The field is replaced only after Open returns. If Open throws, the previous
                // publication stays visible, which is what the Unavailable message relies on.
                opened = next;
                summary.Text = Identity(next);
                status.Text = "";
                go.Text = SharedRecordText.Refresh;
                // After the first open, the file and the code are locked and browsing is disabled.
                // The button becomes Refresh and re-opens the same file with the same code.
                path.ReadOnly = code.ReadOnly = true;
                browse.Enabled = false;
                // Columns are rebuilt from the register of the opened snapshot, so a refresh that
                // returns another scope gets matching headers.
                rows.Columns.Clear();
                foreach(string field in SharedRecordSnapshot.Fields[(int)next.Scope])
                    rows.Columns.Add(new DataGridViewTextBoxColumn { Name = field, HeaderText = SharedRecordText.Column(field), SortMode = DataGridViewColumnSortMode.NotSortable });
                ApplyFilter();
            }
        } catch(Exception ex) {
            // If a refresh fails and reading is no longer allowed, the displayed data is dropped
            // and the access message is shown. Otherwise the innermost exception message is shown,
            // prefixed with Unavailable when an earlier publication is still on screen.
            if(opened != null && !CanStillRead()) { Forget(); status.Text = SharedRecordText.Access; }
            else status.Text = (opened == null ? "" : SharedRecordText.Unavailable + " ") + ex.GetBaseException().Message;
        }
    }
    /// <summary>
    /// The timestamp uses a fixed format with the invariant culture, so digits and separators look
    /// the same in every interface language. The workspace name goes on a second line.
    /// </summary>
    static string Identity(SharedRecordSnapshot v) { return v.Company + " · " + SharedRecordText.Scope(v.Scope) + " · " + SharedRecordText.Published + " " + v.PublishedUtc.ToString("yyyy-MM-dd HH:mm:ss 'UTC'", System.Globalization.CultureInfo.InvariantCulture) + " · #" + v.Generation + Environment.NewLine + v.Workspace; }
    /// <summary>
    /// An empty filter after trimming keeps every row. Otherwise a row is kept if any cell contains
    /// the text, ignoring case with ordinal rules; for example, the filter "ab" keeps a row whose
    /// cell is "CAB-1".
    /// </summary>
    void ApplyFilter() {
        string filter = query.Text.Trim();
        selected = opened == null ? new string[0][] : opened.Rows.Where(delegate(string[] r) { return filter.Length == 0 || r.Any(delegate(string c) { return c.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0; }); }).ToArray();
        // Setting RowCount and then invalidating makes the virtual grid ask CellValueNeeded again
        // for the new contents of selected.
        rows.RowCount = selected.Length;
        rows.Invalidate();
    }
    /// <summary>
    /// Drops the snapshot, the filtered rows, the columns, the summary and the typed code, leaving
    /// the form with nothing from the publication.
    /// </summary>
    void Forget() { opened = null; selected = new string[0][]; rows.RowCount = 0; rows.Columns.Clear(); summary.Text = ""; code.Clear(); }
    /// <summary>
    /// The timer is disposed only when disposing is true, and the row references are cleared along
    /// with it.
    /// </summary>
    protected override void Dispose(bool disposing) { if(disposing) { auth.Dispose(); opened = null; selected = new string[0][]; } base.Dispose(disposing); }
}
}
