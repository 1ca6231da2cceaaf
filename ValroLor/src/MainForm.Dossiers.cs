using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
namespace ValroLor
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Opens the dossier dialog. supplier, when given, is preselected and its folder created if
        /// writable; addFile, when it exists, is added to that supplier's folder before the dialog
        /// shows. Returns with a warning if no imports source is available.
        /// </summary>
        private void ShowDossiers(string supplier, string addFile)
        {
            RequireImportsRead();
            // Everything below derives paths from ims.Folder, so without ims the dialog cannot be
            // built at all.
            if (ims == null) { Warn(L.T("docNoIms")); return; }
            var root = Dossiers.Root(ims.Folder);
            // The requested name goes through Dossiers.SafeName and is then resolved against root
            // by Dossiers.Existing before it is ever used as a folder name; the new-supplier
            // button does the same.
            if (!string.IsNullOrEmpty(supplier)) supplier = Dossiers.Existing(root, Dossiers.SafeName(supplier));
            // The using block disposes the dialog and its controls once ShowDialog returns at the
            // very end.
            using (var f = new Form { Text = L.T("docTitle"), Width = 1000, Height = 620, StartPosition = FormStartPosition.CenterParent, ShowInTaskbar = false, Font = Font, MinimizeBox = false })
            {
                var left = new Panel { Dock = DockStyle.Left, Width = ContactListLimit, Padding = new Padding(6) };
                var supList = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false, HorizontalScrollbar = true };
                var supTip = new ToolTip();
                // Caches the text last given to supTip so MouseMove only calls SetToolTip when the
                // hovered name changes; null at start makes the first move always set it.
                string supTipShown = null;
                var newSup = new Button { Dock = DockStyle.Bottom, Height = 28, Text = L.T("docNewSupplier") };
                var head = new Label { Dock = DockStyle.Top, Height = 20, Text = L.T("docSuppliers"), Font = new Font(Font, FontStyle.Bold) };
                // Docked controls are laid out in reverse order of adding, so head (top) and
                // newSup (bottom) claim their strips first and the Fill list takes what remains;
                // the same rule orders the right panel below.
                left.Controls.Add(supList);
                left.Controls.Add(newSup);
                left.Controls.Add(head);
                var bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(4, 4, 4, 0), WrapContents = true };
                // Each call appends a button to the toolbar, so the order of the calls below is
                // the order the buttons appear in, wrapping onto further rows when narrow.
                Func<string, Button> b = delegate (string t)
                {
                    var x = new Button { Text = t, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, MinimumSize = new Size(80, 26), Margin = new Padding(2) };
                    bar.Controls.Add(x);
                    return x;
                };
                var addB = b(L.T("docAdd"));
                var openB = b(L.T("docOpen"));
                var typeB = b(L.T("docType"));
                var noteB = b(L.T("docNote"));
                var removeB = b(L.T("docRemove"));
                var folderB = b(L.T("docFolder"));
                var restoreB = b(BusinessActionsText.T("restoreDocuments"));
                var trackB = b(L.T("docTrack"));
                trackB.Font = new Font(Font, FontStyle.Bold);
                var palB = b(L.T("palBtn2"));
                palB.Font = new Font(Font, FontStyle.Bold);
                // Draws an ampersand in the button text literally instead of treating it as an
                // access key.
                palB.UseMnemonic = false;
                var palMapB = b(L.T("palMapBtn"));
                // AllowDrop starts on but refreshAccess later sets it to the write permission.
                var files = new ListView
                {
                    Dock = DockStyle.Fill,
                    View = View.Details,
                    FullRowSelect = true,
                    GridLines = true,
                    HideSelection = false,
                    AllowDrop = true,
                    ShowItemToolTips = true
                };
                // These starting widths are replaced by fitColumns once the list has a real size.
                files.Columns.Add(L.T("docColType"), 190);
                files.Columns.Add(L.T("docColFile"), ContactListLimit);
                files.Columns.Add(L.T("docColAdded"), 110);
                files.Columns.Add(L.T("docColNote"), ReadableFairDetails);
                // The type and date columns take what they need; the file and note
                // columns split the rest, the file name getting the larger share.
                Action fitColumns = delegate
                {
                    // Example: client width 700 with a 17-pixel scrollbar gives bodyW 679; with tw
                    // 166 and dw 110, spare is 403, fileW 403*62/100 = 249 and noteW 154. Below
                    // 200 pixels the widths are left as they are.
                    var cw = files.ClientSize; int bodyW = cw.Width - SystemInformation.VerticalScrollBarWidth - 4;
                    if (bodyW < 200) return;
                    // The type column fits the widest localised type name plus 16 pixels of
                    // padding, but never exceeds 230.
                    int tw = Math.Min(230, Dossiers.Types.Max(t => TextRenderer.MeasureText(L.T("docT_" + t), files.Font).Width) + 16);
                    int dw = TextRenderer.MeasureText("0000-00-00 00:00", files.Font).Width + 16;
                    // The 160-pixel floor keeps file and note columns usable on a narrow window,
                    // at the cost of a horizontal scrollbar.
                    int spare = Math.Max(160, bodyW - tw - dw);
                    int fileW = spare * 62 / 100, noteW = spare - fileW;
                    files.BeginUpdate();
                    files.Columns[0].Width = tw;
                    files.Columns[1].Width = fileW;
                    files.Columns[2].Width = dw;
                    files.Columns[3].Width = noteW;
                    files.EndUpdate();
                };
                // Refitting on every resize keeps the four columns filling the width; the Shown
                // handler at the end covers the first real layout.
                files.Resize += delegate { fitColumns(); };
                // Holds the required-types checklist; wrapCheck rewrites its text and grows its
                // height.
                var check = TextAccessController.Content(new Label { Dock = DockStyle.Bottom, Height = 44, Padding = new Padding(6, 4, 6, 0), ForeColor = Color.DarkSlateGray });
                var status = TextAccessController.Content(new Label { Dock = DockStyle.Bottom, Height = 52, Padding = new Padding(6, 3, 6, 0), ForeColor = Color.DarkGreen, AutoEllipsis = true });
                var right = new Panel { Dock = DockStyle.Fill };
                right.Controls.Add(files);
                right.Controls.Add(bar);
                right.Controls.Add(check);
                right.Controls.Add(status);
                f.Controls.Add(right);
                f.Controls.Add(left);
                // The status text is refitted both when the panel resizes and after every message.
                Action fitStatus = delegate { Dossiers.FitStatus(status); };
                right.Resize += delegate { fitStatus(); };
                // ok and bad share one status label, so each message replaces the previous one;
                // only the colour tells success from failure.
                Action<string> ok = delegate (string t) { status.ForeColor = Color.DarkGreen; status.Text = t; fitStatus(); };
                Action<string> bad = delegate (string t) { status.ForeColor = Color.Firebrick; status.Text = t; fitStatus(); };
                // Supplier documents are business records - viewing them requires the
                // supplier-import module and an employee allowed to read data; adding,
                // retyping or removing them additionally requires write permission and a
                // writable, loaded workbook.
                Func<bool> readable = () => PlanAccess.Has("imports") && EmployeeAccess.Has("data.read");
                // writable calls readable, so write access always implies read access; ims.Loaded
                // and ims.ReadOnly are evaluated at each call, not once.
                Func<bool> writable = () => readable() && EmployeeAccess.Has("data.write") && ims.Loaded && !ims.ReadOnly;
                // access(edit) reports the reason on the status line and returns false when
                // refused. Because && binds tighter than ||, read access is always required and
                // write access only when edit is true.
                Func<bool, bool> access = delegate (bool edit)
                {
                    if (!readable() || edit && !writable())
                    {
                        // A missing imports plan gets its own message; any other refusal,
                        // including a read-only workbook, gets the employee-profile message.
                        bad(!PlanAccess.Has("imports") ? "Your subscription no longer includes supplier imports. Open Plan & features to restore access." : "Your local employee profile or read-only data folder does not allow this action.");
                        return false;
                    }
                    return true;
                };
                // Tracking needs ordinary read access plus the shipments plan and the
                // shipments.read permission.
                Func<bool> trackingAccess = delegate
                {
                    if (!access(false)) return false;
                    if (PlanAccess.Has("shipments") && EmployeeAccess.Has("shipments.read")) return true;
                    bad("Shipment tracking is not available for this subscription or employee profile.");
                    return false;
                };
                var planNotice = MountPlanNotice(f, "imports");
                var employeeNotice = new Label { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(12), Text = "Your local employee profile cannot read supplier documents.", Visible = false };
                f.Controls.Add(employeeNotice);
                // Hides and disables both panels when reading is not allowed, then enables each
                // button from the supplier selection and the relevant permission. Document buttons
                // depend on a supplier being selected, not on a selected document; their handlers
                // check picked() themselves. It runs after every fillFiles and whenever the plan
                // dialog reports a change.
                Action refreshAccess = delegate
                {
                    bool canRead = readable(), canWrite = writable();
                    bool hasSupplier = supList.SelectedItem != null;
                    left.Visible = right.Visible = canRead; left.Enabled = right.Enabled = canRead;
                    newSup.Enabled = canWrite;
                    addB.Enabled = typeB.Enabled = noteB.Enabled = removeB.Enabled = restoreB.Enabled = hasSupplier && canWrite;
                    openB.Enabled = folderB.Enabled = hasSupplier && canRead;
                    trackB.Enabled = hasSupplier && canRead && PlanAccess.Has("shipments") && EmployeeAccess.Has("shipments.read");
                    palB.Enabled = palMapB.Enabled = hasSupplier && canWrite;
                    files.AllowDrop = canWrite;
                    planNotice.RefreshAccess();
                    // This notice shows only when the plan allows imports but the employee may not
                    // read, so it never duplicates the plan notice.
                    employeeNotice.Visible = PlanAccess.Has("imports") && !EmployeeAccess.Has("data.read");
                };
                ObservePlanDialog(f, refreshAccess);
                // Reassigned by fillFiles and read by wrapCheck, which therefore always wraps the
                // latest checklist.
                string[] checkItems = new string[] { };
                Action wrapCheck = delegate
                {
                    // No supplier selected leaves no checklist, so the label is emptied.
                    if (checkItems.Length == 0) { check.Text = ""; return; }
                    int width = check.ClientSize.Width - check.Padding.Horizontal - 6;
                    // The text is measured with GDI and with GDI+, and the wider of the
                    // two decides where a row wraps, so nothing is drawn past the panel.
                    Func<string, int> drawn = delegate (string s)
                    {
                        int gdi = TextRenderer.MeasureText(s, check.Font, Size.Empty, TextFormatFlags.NoPrefix).Width;
                        int real = gdi;
                        // If a Graphics object cannot be created, the GDI width alone is used.
                        try { using (var g = check.CreateGraphics()) real = (int)Math.Ceiling(g.MeasureString(s, check.Font).Width); } catch (Exception) { }
                        return Math.Max(gdi, real);
                    };
                    // The heading starts the first row; on counts the items already placed on the
                    // current row.
                    var lines = new List<string>(); string cur = L.T("docChecklist"); int on = 0;
                    foreach (string item in checkItems)
                    {
                        // Only the first item right after the heading is separated by two spaces;
                        // every other join uses three.
                        string whole = cur + (lines.Count == 0 && on == 0 ? "  " : "   ") + item;
                        // A row breaks only when it already holds an item and the panel is wider
                        // than 100 pixels, so a single over-wide item keeps its own row and an
                        // unlaid-out panel gets everything on one row. Example: at width 400, if
                        // adding the third item measures 430, the row closes with two items and
                        // the third starts the next.
                        if (on > 0 && width > 100 && drawn(whole) > width) { lines.Add(cur); cur = item; on = 1; } else { cur = whole; on++; }
                    }
                    lines.Add(cur);
                    check.Text = string.Join("\r\n", lines.ToArray());
                    // Example: a 15-pixel font over two rows with 4 pixels of vertical padding
                    // needs 30 + 4 + 8 = 42, so the 44-pixel minimum applies.
                    int needed = (int)Math.Ceiling(check.Font.GetHeight()) * lines.Count + check.Padding.Vertical + 8;
                    check.Height = Math.Max(44, needed);
                };
                right.Resize += delegate { wrapCheck(); };
                // Every path below is re-read from the box at the moment it is used, so
                // picking another supplier while a dossier is open can never leave stale
                // copies behind.
                Func<string> folder = delegate { return supList.SelectedItem != null ? Path.Combine(root, (string)supList.SelectedItem) : null; };
                // Returns the document behind the first selected row, or null when none is
                // selected.
                Func<DossierFile> picked = delegate { return files.SelectedItems.Count > 0 ? files.SelectedItems[0].Tag as DossierFile : null; };
                Action fillFiles = delegate
                {
                    // Without read access nothing is listed; refreshAccess hides the panels
                    // instead.
                    if (!readable()) { refreshAccess(); return; }
                    files.BeginUpdate();
                    files.Items.Clear();
                    string dir = folder();
                    List<DossierFile> found;
                    // A listing failure is reported and treated as an empty folder, so the
                    // checklist still shows every required type unticked.
                    try { found = dir == null ? new List<DossierFile>() : Dossiers.List(dir); }
                    catch (Exception ex) { found = new List<DossierFile>(); bad(ex.Message); }
                    // Documents are grouped in the order of Dossiers.Types, unknown types last
                    // (index 99), and within a type ordered by an ordinal comparison of their
                    // Added text.
                    foreach (var d in found.OrderBy(delegate (DossierFile d) { int i = Array.IndexOf(Dossiers.Types, d.Type); return i < 0 ? 99 : i; }).ThenBy(delegate (DossierFile d) { return d.Added; }, StringComparer.Ordinal))
                    {
                        var item = new ListViewItem(new string[] { L.T("docT_" + d.Type), d.Name, d.Added, d.Note });
                        item.Tag = d;
                        // The tooltip shows the full file name, with the note on a second line
                        // only when there is one.
                        item.ToolTipText = d.Name + (d.Note != "" ? "\r\n" + d.Note : "");
                        files.Items.Add(item);
                    }
                    files.EndUpdate();
                    var have = new HashSet<string>(found.Select(delegate (DossierFile d) { return d.Type; }));
                    // One entry per required type, ticked when any listed document has that type.
                    // Non-breaking spaces keep each box and its label from being split when the
                    // label wraps.
                    checkItems = dir == null ? new string[] { } : Dossiers.Required.Select(delegate (string t) { return (have.Contains(t) ? "[x]\u00A0" : "[\u00A0\u00A0]\u00A0") + L.T("docT_" + t); }).ToArray();
                    wrapCheck();
                    refreshAccess();
                };
                // Reloads the supplier names, sizes the left panel to them, selects the name given
                // (ignoring case) and fills the document list.
                Action<string> fillSuppliers = delegate (string select)
                {
                    if (!readable()) { refreshAccess(); return; }
                    supList.BeginUpdate();
                    supList.Items.Clear();
                    foreach (string s in Dossiers.Suppliers(root)) supList.Items.Add(s);
                    int widest = 0;
                    foreach (string s in supList.Items) widest = Math.Max(widest, TextRenderer.MeasureText(s, supList.Font).Width);
                    // With HorizontalScrollbar on, the extent lets names wider than the list
                    // scroll into view.
                    supList.HorizontalExtent = widest + 8;
                    supList.EndUpdate();
                    // Adds a scrollbar's width only when the items are taller than the visible
                    // list.
                    int barW = supList.Items.Count * supList.ItemHeight > supList.ClientSize.Height ? SystemInformation.VerticalScrollBarWidth : 0;
                    // Example: widest name 280 with 12 pixels of padding, a 4-pixel border and a
                    // 17-pixel scrollbar gives 321; any result is clamped to between 240 and 330.
                    left.Width = Math.Max(240, Math.Min(330, widest + 8 + left.Padding.Horizontal + (supList.Width - supList.ClientSize.Width) + barW));
                    int at = -1;
                    // After the clear nothing is selected, so a missing or unmatched name selects
                    // the first supplier. Changing the selection also fires SelectedIndexChanged,
                    // which fills the files as well.
                    if (select != null) for (int i = 0; i < supList.Items.Count; i++) if (string.Equals((string)supList.Items[i], select, StringComparison.OrdinalIgnoreCase)) { at = i; break; }
                    if (at >= 0) supList.SelectedIndex = at;
                    else if (supList.Items.Count > 0 && supList.SelectedIndex < 0) supList.SelectedIndex = 0;
                    fillFiles();
                };
                // Shows a tooltip only for names too wide for the list; an empty string clears it.
                supList.MouseMove += delegate (object s, MouseEventArgs e)
                {
                    int i = supList.IndexFromPoint(e.Location);
                    string ask = (i >= 0 && i < supList.Items.Count && TextRenderer.MeasureText((string)supList.Items[i], supList.Font).Width > supList.ClientSize.Width - 4) ? (string)supList.Items[i] : "";
                    if (ask != supTipShown) { supTipShown = ask; supTip.SetToolTip(supList, ask); }
                };
                // Adds each existing path to the selected supplier with no type and an empty note.
                // Paths that are not files, such as dropped folders, are skipped; a refusal or
                // error does not stop the remaining files.
                Action<string[]> addFiles = delegate (string[] paths)
                {
                    if (!access(true)) return;
                    string dir = folder();
                    if (dir == null || paths == null) return;
                    int n = 0; string refused = null;
                    foreach (string p in paths.Where(File.Exists))
                    {
                        try { Dossiers.Add(dir, p, null, ""); n++; }
                        catch (Dossiers.DocRefused ex) { refused = ex.Message; }
                        catch (Exception ex) { refused = L.F("docWriteError", InvoiceImport.Reason(ex)); }
                    }
                    // Only the last refusal is kept. Example: three files with one refused reports
                    // two added, followed by that refusal, in the error colour.
                    if (refused != null) bad((n > 0 ? L.F("docAdded", n) + "  " : "") + refused);
                    else if (n > 0) ok(L.F("docAdded", n));
                    fillFiles();
                };
                // Runs one change under write access and turns any exception into a status
                // message; returns whether it succeeded. Callers refresh the list themselves.
                Func<Action, bool> write = delegate (Action a)
                {
                    if (!access(true)) return false;
                    try { a(); return true; }
                    catch (Exception ex) { bad(L.F("docWriteError", InvoiceImport.Reason(ex))); return false; }
                };
                supList.SelectedIndexChanged += delegate { fillFiles(); };
                newSup.Click += delegate
                {
                    if (!access(true)) return;
                    // The prompt is prefilled with the supplier the dialog was opened for, if any.
                    string name = Prompt(L.T("docNewSupplierAsk"), supplier ?? "");
                    if (string.IsNullOrEmpty(name) || name.Trim() == "") return;
                    // The prompt is modal, so access is checked again once it closes before
                    // anything is created.
                    if (!access(true)) return;
                    name = Dossiers.Existing(root, Dossiers.SafeName(name));
                    // CreateDirectory does nothing for an existing folder, so entering a known
                    // supplier simply selects it.
                    if (write(delegate { Directory.CreateDirectory(Path.Combine(root, name)); })) fillSuppliers(name);
                };
                addB.Click += delegate
                {
                    if (!access(true)) return;
                    using (var d = new OpenFileDialog { Multiselect = true, Title = L.T("docAdd"), RestoreDirectory = true })
                        if (d.ShowDialog(f) == DialogResult.OK) addFiles(d.FileNames);
                };
                // A drop is offered as a copy only when writing is allowed and files are being
                // dragged.
                files.DragEnter += delegate (object s, DragEventArgs e) { e.Effect = writable() && e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None; };
                files.DragDrop += delegate (object s, DragEventArgs e)
                {
                    var dropped = e.Data.GetData(DataFormats.FileDrop) as string[];
                    // BeginInvoke runs the add after the drop event has returned to the drag
                    // source, so it is not held up while files are copied or messages shown.
                    if (dropped != null) f.BeginInvoke((Action)delegate { addFiles(dropped); });
                };
                Action open = delegate
                {
                    if (!access(false)) return;
                    var d = picked(); var dir = folder();
                    if (d == null || dir == null) return;
                    // Open failures are reported through bad.
                    Dossiers.OpenFile(Path.Combine(dir, d.Name), bad);
                };
                openB.Click += delegate { open(); };
                files.DoubleClick += delegate { open(); };
                folderB.Click += delegate { if (!access(false)) return; var dir = folder(); if (dir != null) Dossiers.ShowFolder(dir); };
                typeB.Click += delegate
                {
                    if (!access(true)) return;
                    var d = picked();
                    if (d == null) { bad(L.T("docPick")); return; }
                    var menu = new ContextMenuStrip();
                    foreach (string t in Dossiers.Types)
                    {
                        string tt = t;
                        // The document d is fixed when the menu opens, but folder() is read when
                        // an entry is clicked; the list is refilled whether or not the write
                        // succeeded.
                        menu.Items.Add(L.T("docT_" + t), null, (object s, EventArgs y) => { write(delegate { Dossiers.SetType(folder(), d.Name, tt); }); fillFiles(); });
                    }
                    menu.Show(typeB, new Point(0, typeB.Height));
                };
                noteB.Click += delegate
                {
                    if (!access(true)) return;
                    var d = picked();
                    if (d == null) { bad(L.T("docPick")); return; }
                    string n = Prompt(L.T("docNote"), d.Note);
                    // Cancelling leaves the note as it is; an empty answer is written and clears
                    // it.
                    if (n == null) return;
                    write(delegate { Dossiers.SetNote(folder(), d.Name, n); });
                    fillFiles();
                };
                removeB.Click += delegate
                {
                    if (!access(true)) return;
                    var d = picked();
                    if (d == null) { bad(L.T("docPick")); return; }
                    // Nothing is removed unless the user answers Yes.
                    if (Quiet.Box(f, L.F("docRemoveAsk", d.Name), "Harborline Tools", MessageBoxButtons.YesNo, MessageBoxIcon.Question)
                        != DialogResult.Yes) return;
                    if (write(delegate { Dossiers.Remove(folder(), d.Name); })) ok(L.T("docRemoved"));
                    fillFiles();
                };
                // Removed documents are offered here so one can be put back.
                restoreB.Click += delegate
                {
                    if (!access(true)) return;
                    var menu = new ContextMenuStrip();
                    foreach (var d in Dossiers.ListRemoved(folder()))
                    {
                        string name = d.Name;
                        // name is copied per entry so each closure keeps its own document; access
                        // is checked again because the menu can stay open while permissions
                        // change.
                        menu.Items.Add(name, null, delegate
                        {
                            if (!access(true)) return;
                            if (write(delegate { Dossiers.Restore(folder(), name); }))
                            {
                                fillFiles();
                                ok(BusinessActionsText.T("restored"));
                            }
                        });
                    }
                    // An empty menu is disposed at once with a notice; a shown menu disposes
                    // itself when it closes.
                    if (menu.Items.Count == 0) { menu.Dispose(); ok(BusinessActionsText.T("noRemoved")); return; }
                    menu.Closed += delegate { menu.Dispose(); };
                    menu.Show(restoreB, new Point(0, restoreB.Height));
                };
                trackB.Click += delegate
                {
                    if (!trackingAccess()) return;
                    string dir = folder();
                    if (dir == null) return;
                    List<DossierFile> all;
                    try { all = Dossiers.List(dir); } catch (Exception ex) { bad(ex.Message); return; }
                    // Bills of lading, newest first by an ordinal comparison of their Added text.
                    var bls = all.Where(delegate (DossierFile d) { return d.Type == "bl"; }).OrderByDescending(delegate (DossierFile d) { return d.Added; }, StringComparer.Ordinal).ToList();
                    DossierFile pick = picked();
                    string note = "";
                    // The chosen document is read as text, whatever it is called, and its
                    // file name is searched too. Only when that yields no number are the
                    // bills of lading read, newest first.
                    var nums = new List<Dossiers.TrackNumber>();
                    // anyText records that at least one document gave text; problem keeps only the
                    // first read error.
                    bool anyText = false; string problem = "";
                    Action<IEnumerable<DossierFile>> gather = delegate (IEnumerable<DossierFile> list)
                    {
                        foreach (DossierFile d in list)
                        {
                            if (!trackingAccess()) return;
                            string err;
                            // An empty result means no text was obtained, with err saying why when
                            // it is not empty.
                            string txt = Dossiers.ReadText(Path.Combine(dir, d.Name), out err);
                            if (txt != "") anyText = true;
                            else if (err != "" && problem == "") problem = err;
                            // Numbers are deduplicated by their Number text; the first occurrence
                            // keeps its carrier and kind.
                            foreach (var n in Dossiers.Numbers(txt + "\n" + Path.GetFileNameWithoutExtension(d.Name)))
                                if (!nums.Any(delegate (Dossiers.TrackNumber x) { return x.Number == n.Number; })) nums.Add(n);
                        }
                    };
                    if (pick != null) gather(new DossierFile[] { pick });
                    // nums can only be non-empty here if the picked document produced it, so pick
                    // is never null when this reads its type.
                    bool firstChosen = nums.Count > 0 && pick.Type != "bl";
                    // The bills are searched only if the pick gave nothing and is not itself a
                    // bill; the picked document is excluded by name so it is not read twice.
                    if (nums.Count == 0 && (pick == null || pick.Type != "bl"))
                    {
                        if (pick != null && bls.Count > 0) note = L.T("docTrackFromBl") + "  ";
                        gather(bls.Where(delegate (DossierFile d) { return pick == null || d.Name != pick.Name; }));
                    }
                    // Reached when nothing was found, no bill exists and the pick was not a bill.
                    if (nums.Count == 0 && bls.Count == 0 && (pick == null || pick.Type != "bl")) { bad(L.T("docNoBl")); return; }
                    // Precedence of the reason: text was read but held no number, otherwise the
                    // first read error, otherwise that no text could be read.
                    if (nums.Count == 0) { bad(note + (anyText ? L.T("docNoNumber") : problem != "" ? problem : L.T("docNoText"))); return; }
                    // The number is copied and the carrier's tracking page opened, except
                    // under synthetic capture.
                    Action<Dossiers.TrackNumber> go = delegate (Dossiers.TrackNumber n)
                    {
                        if (!trackingAccess()) return;
                        Carrier c = Carriers.Find(n.Carrier);
                        string link = Carriers.TrackLink(c, n.Number, n.Kind == "container");
                        // Under synthetic capture nothing is copied and no browser opens, but the
                        // status message is still shown.
                        bool synthetic = ShotFile != null || Quiet.On;
                        if (!synthetic) CopyText(n.Number);
                        // With no known tracking page the number is still copied and the message
                        // says which carrier lacks a page.
                        if (link == "") { bad(note + L.F("tkCopied", n.Number) + "  " + L.F("tkNoPage", c != null ? c.Name : n.Carrier)); return; }
                        ok(note + L.F("docTracked", n.Number, c != null ? c.Name : L.T("docAnyLine")));
                        if (!synthetic) OpenPage(link);
                    };
                    // Direct only for a single candidate recognised by prefix or as a
                    // container that did not come from a chosen non-bill document.
                    // Otherwise a picker lists bills first, then bookings, then the rest.
                    if (nums.Count == 1 && !firstChosen && (nums[0].Why == "prefix" || nums[0].Why == "container")) { go(nums[0]); return; }
                    var menu = new ContextMenuStrip();
                    // OrderBy is stable, so numbers of the same kind keep the order they were
                    // found in.
                    foreach (var n in nums.OrderBy(delegate (Dossiers.TrackNumber n) { return n.Kind == "bl" ? 0 : n.Kind == "booking" ? 1 : 2; }))
                    {
                        Dossiers.TrackNumber nn = n;
                        Carrier c = Carriers.Find(n.Carrier);
                        string what = n.Kind == "bl" ? L.T("docBlShort") : n.Kind == "booking" ? L.T("docBooking") : L.T("docContainer");
                        menu.Items.Add(what + "  " + n.Number + "   (" + (c != null ? c.Name : L.T("docAnyLine")) + ")", null, delegate { go(nn); });
                    }
                    // The fallback note is shown while the picker is open.
                    if (note != "") ok(note.Trim());
                    menu.Show(trackB, new Point(0, trackB.Height));
                };
                // ----- Packing lists ------------------------------------------------
                Func<string, PalList, bool> palMap = null;
                // Reads a packing list (unless an already read list is passed), reports problems,
                // and shows the result with ShowPal. mapOnH1 allows one trip to the column chooser
                // when the layout is not recognised.
                Action<string, PalList, string, bool> palRun = delegate (string path, PalList list, string note, bool mapOnH1)
                {
                    if (!access(true)) return;
                    string dir = folder();
                    if (dir == null) return;
                    ok(note + L.F("palReading", Path.GetFileName(path)));
                    // Forces the reading message to paint before the blocking read occupies the UI
                    // thread.
                    status.Refresh();
                    f.Cursor = Cursors.WaitCursor;
                    // The finally restores the cursor even when the read throws.
                    try { if (list == null) list = PalImport.Read(path); }
                    finally { f.Cursor = Cursors.Default; }
                    // Access is rechecked because the read can take a while.
                    if (!access(true)) return;
                    if (list.Problem != "" || list.Blocked)
                    {
                        // A layout that could not be recognised (H1) opens the manual
                        // column chooser.
                        bad(list.Problem != "" ? list.Problem : L.F("palNoPl", Path.GetFileName(path)));
                        if (mapOnH1 && list.Checks.Any(delegate (PalCheck c) { return c.Code == "H1"; })) palMap(path, null);
                        return;
                    }
                    ok(note.Trim());
                    ShowPal(f, dir, path, list, (string)supList.SelectedItem);
                };
                // Opens the manual column chooser for a file, then reads the file again with the
                // chosen mapping. Returns false only when there is no supplier folder or during
                // synthetic capture; refusals, cancels and errors return true.
                palMap = delegate (string path, PalList read)
                {
                    if (!access(true)) return true;
                    string dir = folder();
                    // Under synthetic capture a modal chooser would block the shot, the
                    // same rule every other nested dialog already follows.
                    if (dir == null || Quiet.On || ShotFile != null) return false;
                    f.Cursor = Cursors.WaitCursor;
                    string problem; List<Xlsx.SheetRows> sheets;
                    try { sheets = PalImport.Sheets(path, out problem); }
                    finally { f.Cursor = Cursors.Default; }
                    if (!access(true)) return true;
                    if (problem != "" || sheets.Count == 0)
                    {
                        bad(problem != "" ? problem : L.F("palNoPl", Path.GetFileName(path)));
                        return true;
                    }
                    PalMap memory = null;
                    // A successful earlier read seeds the chooser; its header row is stored one
                    // lower, and the role and unit tables are copied so the chooser cannot alter
                    // the read result.
                    if (read != null && read.Problem == "" && !read.Blocked && read.HeaderRow > 0)
                        memory = new PalMap { Sheet = read.SheetIndex, HeaderRow = read.HeaderRow - 1, Roles = new Dictionary<string, int>(read.Roles), Factors = new Dictionary<int, double>(read.Units) };
                    PalMap map; bool remember;
                    using (var d = new PalMapForm(path, sheets, memory, f.Font))
                    {
                        Quiet.Place(d, f);
                        if (d.ShowDialog(f) != DialogResult.OK || d.Result == null) return true;
                        map = d.Result;
                        remember = d.Remember;
                    }
                    if (!access(true)) return true;
                    string extra = "";
                    // The mapping is remembered next to the list it was made for.
                    if (remember) try { PalMemory.Save(PalMemory.PathFor(path), sheets, map); } catch (Exception ex) { extra = L.F("palWriteError", "mapping.tsv", InvoiceImport.Reason(ex)) + "  "; }
                    f.Cursor = Cursors.WaitCursor;
                    PalList again;
                    try { again = PalImport.Read(path, map); }
                    finally { f.Cursor = Cursors.Default; }
                    // A layout that is still not recognised does not open the chooser
                    // a second time.
                    palRun(path, again, extra, false);
                    return true;
                };
                // Lets PalFlow.Choose decide which packing list to use, then hands the path, any
                // already read list and a note to go. The choice can be an error, a menu of
                // candidates, a request to pick a file, or a direct path.
                Action<Button, Action<string, PalList, string>> pickList = delegate (Button anchor, Action<string, PalList, string> go)
                {
                    if (!access(true)) return;
                    string dir = folder();
                    if (dir == null) return;
                    PalChoice c;
                    DossierFile foc = picked();
                    f.Cursor = Cursors.WaitCursor;
                    try { c = PalFlow.Choose(dir, foc); }
                    catch (Exception ex) { bad(ex.Message); return; }
                    finally { f.Cursor = Cursors.Default; }
                    if (c.Error != "")
                    {
                        bad(c.Error);
                        // When the focused document is of a readable kind and the error is exactly
                        // the no-packing-list message for it, the column chooser is opened for
                        // that document.
                        if (foc != null && PalFlow.Unreadable(foc.Name) == "" && c.Error == L.F("palNoPl", foc.Name)) palMap(Path.Combine(dir, foc.Name), null);
                        return;
                    }
                    if (c.Menu != null)
                    {
                        var menu = new ContextMenuStrip();
                        foreach (var d in c.Menu)
                        {
                            DossierFile dd = d;
                            // A menu choice passes no read list and no note, so go reads the file
                            // itself.
                            menu.Items.Add(d.Name + " (" + d.Added + ")", null, delegate { go(Path.Combine(dir, dd.Name), null, ""); });
                        }
                        ok(c.Note);
                        menu.Show(anchor, new Point(0, anchor.Height));
                        return;
                    }
                    if (c.Ask)
                    {
                        // Under synthetic capture no file dialog is shown; the pick request is
                        // reported instead.
                        if (Quiet.On || ShotFile != null) { bad(L.T("palPick")); return; }
                        using (var d = new OpenFileDialog { Filter = "Excel, Word, CSV, PDF, photos|*.xlsx;*.xlsm;*.xls;*.docx;*.docm;*.dotx;*.dotm;*.csv;*.tsv;*.txt;*.pdf;*.png;*.jpg;*.jpeg;*.jfif;*.tif;*.tiff;*.bmp;*.gif|All files|*.*", Title = L.T("palPick") })
                        {
                            if (d.ShowDialog(f) != DialogResult.OK) return;
                            if (!access(true)) return;
                            // The chosen file is first added to the dossier as a packing list;
                            // saved is the name it got there.
                            string saved; try { saved = Dossiers.Add(dir, d.FileName, "packing", ""); }
                            catch (Dossiers.DocRefused ex) { bad(ex.Message); return; }
                            catch (Exception ex) { bad(L.F("docWriteError", InvoiceImport.Reason(ex))); return; }
                            fillFiles();
                            // Rejects a picture of the right name before it is opened.
                            string un = PalFlow.Unreadable(saved);
                            if (un != "") { bad(un); return; }
                            go(Path.Combine(dir, saved), null, "");
                        }
                        return;
                    }
                    // A non-empty note is followed by two spaces so the next message reads as a
                    // separate sentence.
                    go(c.Path, c.List, c.Note != "" ? c.Note + "  " : "");
                };
                palB.Click += delegate
                {
                    // The main button allows the chooser once if the layout is not recognised.
                    pickList(palB, delegate (string p, PalList l, string n) { palRun(p, l, n, true); });
                };
                // Maps the chosen list directly when it can be read; otherwise a list is
                // picked first.
                Action<string, PalList> mapList = delegate (string p, PalList l)
                {
                    if (!access(true)) return;
                    // Reads the list when none was passed, so a good read can seed the chooser's
                    // starting mapping.
                    if (l == null) { f.Cursor = Cursors.WaitCursor; try { l = PalImport.Read(p); } finally { f.Cursor = Cursors.Default; } }
                    palMap(p, l);
                };
                palMapB.Click += delegate
                {
                    if (!access(true)) return;
                    DossierFile foc = picked();
                    string dir = folder();
                    if (dir == null) return;
                    // A focused document of a readable kind is mapped directly; otherwise PalFlow
                    // chooses a list first.
                    if (foc != null && PalFlow.Unreadable(foc.Name) == "") { mapList(Path.Combine(dir, foc.Name), null); return; }
                    pickList(palMapB, delegate (string p, PalList l, string n) { mapList(p, l); });
                };
                if (!string.IsNullOrEmpty(supplier))
                {
                    var place = Path.Combine(root, supplier);
                    try
                    {
                        // Without write access the supplier folder is not created, and the add
                        // below is skipped too.
                        if (writable()) Directory.CreateDirectory(place);
                        if (!string.IsNullOrEmpty(addFile) && File.Exists(addFile))
                        {
                            // A file already in the folder is not added again; a new one gets the
                            // from-list note.
                            if (writable() && !Dossiers.Contains(place, addFile)) { Dossiers.Add(place, addFile, null, L.T("docFromList")); ok(L.F("docAdded", 1)); }
                            // lastInvoicePath is cleared whenever it matches addFile, whether or
                            // not the file was added here.
                            if (addFile == lastInvoicePath) lastInvoicePath = null;
                        }
                    }
                    catch (Dossiers.DocRefused ex) { bad(ex.Message); }
                    catch (Exception ex) { bad(L.F("docWriteError", InvoiceImport.Reason(ex))); }
                }
                // Selects the requested supplier, or the first one when none was given or found,
                // and fills its documents.
                fillSuppliers(supplier);
                refreshAccess();
                Quiet.Place(f, this);
                // fitColumns runs again once the dialog is shown, when the list has its final
                // size.
                f.Shown += delegate { fitColumns(); };
                f.ShowDialog(this);
                // The tooltip belongs to no container, so disposing the dialog does not release
                // it.
                supTip.Dispose();
            }
        }
    }
}
