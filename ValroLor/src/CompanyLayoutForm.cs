/*
 * Lets the user turn an imported sample invoice, or a stored or standard layout, into an invoice
 * template and an updated company profile. The constructor first settles the optional proposal and
 * the working template, then builds the fields, designer, preview and notes tabs in that order,
 * which is why Preview can open its tab by index 2. The fields tab feeds checked values into
 * Draft, and the designer edits template elements through a canvas, an element list, a property
 * grid and a binding picker, while selections on a source page become text or image elements.
 * Preview and Save both build a profile with Draft and hand it, the template and the shared assets
 * dictionary to the renderer; Save also stores the template and fills Result. Every fixed pixel
 * size goes through S, whose factor ApplyTextSize sets from the text percentage and the screen
 * DPI.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ValroLor
{
    /// <summary>
    /// Holds the working template, the optional proposal and the image bytes for one editing
    /// session. CompanyTemplateStore.Save is called only from Save, so closing the dialog any other
    /// way stores no template and leaves Result as the incoming draft.
    /// </summary>
    internal sealed class CompanyLayoutForm : Form
    {
        /// <summary>
        /// Passed to the canvas and to every template load, save and render call.
        /// </summary>
        readonly ImsStore ims;
        /// <summary>
        /// Only read here: Existing shows its values, BuildDesigner lists its identifiers, and
        /// Draft clones it before applying accepted fields, so the caller's profile is not changed
        /// by this form.
        /// </summary>
        readonly CompanyProfile original;
        /// <summary>
        /// Null when neither a sample path nor an existing reference file yielded an import; when
        /// set, it is disposed together with the form.
        /// </summary>
        CompanyInvoiceProposal proposal;
        /// <summary>
        /// Can be replaced outright by the standard-layout button, so RefreshElements hands the
        /// current instance to the canvas again each time it runs.
        /// </summary>
        CompanyInvoiceTemplate template;
        /// <summary>
        /// Maps a generated file name ending in .png to PNG bytes; this same instance is given to
        /// the canvas, the preview renderer and the store, so an image approved here is visible to
        /// all three.
        /// </summary>
        readonly Dictionary<string, byte[]> assets = new Dictionary<string, byte[]>();
        readonly PropertyGrid properties = new PropertyGrid { Name = "layoutProperties" };
        readonly ListBox elements = new ListBox { Name = "layoutElements", IntegralHeight = false, HorizontalScrollbar = true };
        readonly CompanyLayoutCanvas canvas = new CompanyLayoutCanvas { Name = "layoutCanvas" };
        readonly CompanySourceCanvas source = new CompanySourceCanvas { Name = "layoutSource" };
        readonly DataGridView fields = new DataGridView { Name = "layoutFields" };
        readonly ComboBox parties = new ComboBox { Name = "layoutParties" };
        readonly ComboBox pages = new ComboBox { Name = "layoutSamplePages" };
        readonly ComboBox bindings = new ComboBox { Name = "layoutBinding" };
        readonly TabControl tabs = new TabControl { Name = "layoutTabs" };
        readonly Label status = TextAccessController.Content(new Label { Name = "layoutStatus" });
        readonly FlowLayoutPanel footer = new FlowLayoutPanel { Name = "layoutFooter" };
        readonly FlowLayoutPanel designerBar = new FlowLayoutPanel { Name = "layoutDesignerBar" };
        readonly FlowLayoutPanel previewBar = new FlowLayoutPanel { Name = "layoutPreviewBar" };
        readonly Label fieldsIntro = new Label { Name = "layoutFieldsIntro" };
        readonly Label fieldsNone = new Label { Name = "layoutFieldsNone" };
        readonly Label bindingCaption = new Label { Name = "layoutBindingCaption" };
        readonly Panel designerBody = new Panel { Name = "layoutDesignerBody" };
        readonly Panel sourceColumn = new Panel { Name = "layoutSourceColumn" };
        readonly Panel fieldColumn = new Panel { Name = "layoutFieldColumn" };
        readonly Splitter sourceSplitter = new Splitter { Name = "layoutSourceSplitter" };
        readonly Splitter fieldSplitter = new Splitter { Name = "layoutFieldSplitter" };
        readonly List<Button> buttons = new List<Button>();
        /// <summary>
        /// Each font ApplyTextSize creates is kept here and disposed only in Dispose, because
        /// controls may still be drawing with an earlier one.
        /// </summary>
        readonly List<Font> fonts = new List<Font>();
        Button openPreview;
        WebView2 preview;
        /// <summary>
        /// Empty until the first preview render; the print button and the open-preview button fall
        /// back on this file.
        /// </summary>
        string previewPath = "";
        /// <summary>
        /// Set while the element list pushes the selected element's binding into the picker, so the
        /// picker's change handler does not write that value back.
        /// </summary>
        bool syncing;
        ReadabilityController textSize;
        /// <summary>
        /// Last normalized text percentage, exposed through TextPercent and used by Smallest and
        /// FitToScreen.
        /// </summary>
        int percent;
        /// <summary>
        /// Pixel factor for S: the percentage over 100 times the screen DPI over 96, so 1 at 100 %
        /// on a 96-DPI screen.
        /// </summary>
        float unit = 1f;
        bool noParties, hasPages;
        double sourceShare = 0.27, fieldShare = 0.22; // portions of the designer row while both lists are shown
        /// <summary>
        /// lastSide and lastField stay -1 until ArrangeColumns has placed the columns once, so the
        /// first layout is not taken for a user drag; the two widths are the widest element and
        /// binding texts measured by ExtentOfElements.
        /// </summary>
        int lastSide = -1, lastField = -1, elementsWidth, bindingsWidth;
        /// <summary>
        /// Approval dialogs that are open right now, restyled whenever the text size changes; each
        /// removes itself on close or dispose.
        /// </summary>
        readonly List<Form> approvals = new List<Form>();
        /// <summary>
        /// Starts as the incoming draft and becomes the saved profile only when Save reaches its
        /// end.
        /// </summary>
        public CompanyProfile Result;
        /// <summary>
        /// Font-name lookup cache shared by every instance in the process: once a name is checked
        /// it is not enumerated again.
        /// </summary>
        static readonly Dictionary<string, bool> installed = new Dictionary<string, bool>();
        /// <summary>
        /// Relative widths of the five mapping columns, starting with the accept column's
        /// FillWeight of 12; SizeColumns divides the table width by them and the ColumnWidthChanged
        /// handler replaces them with dragged widths.
        /// </summary>
        readonly float[] weights = { 12F, 100F, 100F, 100F, 100F };
        /// <summary>
        /// Re-entrancy guard: while set, column width changes made by code neither update weights
        /// nor start another SizeColumns pass.
        /// </summary>
        bool sizing;

        /// <summary>
        /// Shorthand for this dialog's localized strings; the cancel button alone uses the shared L
        /// table.
        /// </summary>
        static string T(string key) { return CompanySetupText.T(key); }

        /// <summary>
        /// The proposal, template and the hasPages and noParties flags must be settled before any
        /// Build method runs, because those methods read them. ApplyTextSize(100) runs before
        /// ResumeLayout, so the first real layout already sees scaled fonts and paddings.
        /// </summary>
        public CompanyLayoutForm(ImsStore store, CompanyProfile draft, string samplePath)
        {
            CompanyLayoutDescriptions.Register();
            ims = store;
            original = draft;
            Result = draft;
            // A static slot, so the identifiers of the most recently opened draft are the ones
            // CompanyLayoutTexts sees; a null list becomes an empty one.
            CompanyLayoutTexts.Identifiers = draft.Identifiers ?? new List<CompanyIdentifier>();
            Name = "companyLayout";
            Text = T("layTitle");
            AutoScaleMode = AutoScaleMode.None;
            Size = new Size(1420, 940);
            MinimumSize = new Size(900, 620);
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Color.FromArgb(245, 242, 234);
            // A sample file given by the caller takes precedence over everything else as the
            // proposal.
            if (!string.IsNullOrEmpty(samplePath)) proposal = CompanyInvoiceImport.Read(samplePath);
            // Template choice in order: the sample's proposed template, the stored template named
            // by the draft's id and version, or the standard layout when the id is empty.
            template =
                proposal != null ? proposal.Template :
                draft.TemplateId != "" ? CompanyTemplateStore.Load(ims, draft.TemplateId, draft.TemplateVersion) :
                CompanyInvoiceTemplate.Standard();
            // Without a sample, a stored template can still point to its reference invoice; if
            // that file exists it is imported, so the source pages and parties appear again.
            if (proposal == null && template.ReferenceId != "")
            {
                string reference = CompanyTemplateStore.ReferencePath(ims, template);
                if (File.Exists(reference)) proposal = CompanyInvoiceImport.Read(reference);
            }
            hasPages = proposal != null && proposal.Pages.Count > 0;
            noParties = proposal == null || proposal.Parties.Count == 0;
            // With no source pages the left column only shows a message, so it starts narrower: 20
            // % of the room instead of 27 %.
            sourceShare = hasPages ? 0.27 : 0.20;

            SuspendLayout();
            footer.Dock = DockStyle.Bottom;
            footer.FlowDirection = FlowDirection.RightToLeft;
            footer.WrapContents = true;
            // Cancel leaves Result as the incoming draft.
            footer.Controls.Add(Button("layoutCancel", L.T("btnCancel"), delegate { DialogResult = DialogResult.Cancel; Close(); }));
            footer.Controls.Add(Button("layoutSave", T("laySave"), Save));
            footer.Controls.Add(Button("layoutPreview", T("layPreview"), Preview));
            Controls.Add(footer);
            status.Dock = DockStyle.Bottom;
            status.AutoSize = false;
            status.Text = T("layStatusStart");
            Controls.Add(status);
            tabs.Dock = DockStyle.Fill;
            tabs.Multiline = true;
            tabs.Padding = new Point(10, 3);
            // Docking is applied from the front of the z-order to the back, so bringing the tabs
            // to the front docks them last and lets them fill only the space that the footer and
            // status leave.
            Controls.Add(tabs);
            tabs.BringToFront();
            // Fields, designer and preview tabs are added here and notes just below, giving
            // indexes 0 to 3; Preview depends on index 2.
            BuildFields();
            BuildDesigner();
            BuildPreview();
            TabPage notes = new TabPage(T("layTabNotes")) { Name = "layoutPageNotes" };
            TextBox review = new TextBox
            {
                Name = "layoutNotes", Dock = DockStyle.Fill, Multiline = true, ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                Text = proposal == null ? T("layNoSample") : string.Join(Environment.NewLine + Environment.NewLine, proposal.Warnings.Select(CompanyLayoutTexts.Note).ToArray())
            };
            notes.Controls.Add(review);
            tabs.TabPages.Add(notes);
            // Fills the element list and, with no earlier selection, selects its first element.
            RefreshElements();
            if (proposal != null)
            {
                foreach (CompanySourcePage page in proposal.Pages) pages.Items.Add(page);
                // Setting the index fires SelectedIndexChanged, which hands the first page to the
                // source view and loads it.
                if (pages.Items.Count > 0) pages.SelectedIndex = 0;
                status.Text = T("layStatusSample");
            }
            else
            {
                pages.Enabled = false;
                source.Message = T("laySourceMessage");
            }
            // The page picker is hidden whenever the proposal has no pages, including when there
            // is no proposal.
            pages.Visible = hasPages;
            // ArrangeWindow sizes the footer and status to their wrapped text each time the form
            // lays out.
            Layout += delegate { ArrangeWindow(); };
            FormClosed += delegate { Unfollow(); };
            // Start at 100 %; FollowTextSize later switches to the shared controller's percentage.
            ApplyTextSize(100);
            ResumeLayout(true);
        }

        /// <summary>
        /// Builds every toolbar and footer button: the click runs the action, and any exception is
        /// shown as a message box owned by the button's form. Actions report user errors by
        /// throwing, for example an IOException with a localized text. Registered buttons get their
        /// padding and minimum size from ScaleMetrics.
        /// </summary>
        Button Button(string name, string text, Action action)
        {
            Button button = new Button { Name = name, Text = text, AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink, UseMnemonic = false };
            button.Click += delegate
            {
                // Only exceptions thrown before an action returns are caught here; the async
                // Preview handles its own failures after its first await.
                try { action(); }
                catch (Exception ex) { Quiet.Box(button.FindForm(), ex.Message, T("layCaption"), MessageBoxButtons.OK, MessageBoxIcon.Exclamation); }
            };
            buttons.Add(button);
            // Keeps the list limited to buttons that still exist, so ScaleMetrics never touches a
            // disposed one.
            button.Disposed += delegate { buttons.Remove(button); };
            return button;
        }

        /// <summary>
        /// Builds the mapping tab: a party picker and a grid of one row per field of the chosen
        /// party, showing the proposed value, the profile's current value and where on the page it
        /// was found. Only the Accept check box and the Value cell can be edited, and Draft reads
        /// both.
        /// </summary>
        void BuildFields()
        {
            TabPage page = new TabPage(T("layTabFields")) { Name = "layoutPageFields" };
            tabs.TabPages.Add(page);
            fieldsIntro.AutoSize = false;
            fieldsIntro.Text = T("layFieldsIntro");
            fieldsNone.AutoSize = false;
            // The empty-state text says whether there is no sample at all or a sample with no
            // parties.
            fieldsNone.Text = T(proposal == null ? "layNoSampleFields" : "layNoParties");
            fieldsNone.Visible = noParties;
            // Exactly one of the two states is shown: the message alone, or the intro, picker and
            // grid together.
            fieldsIntro.Visible = parties.Visible = fields.Visible = !noParties;
            parties.DropDownStyle = ComboBoxStyle.DropDownList;
            parties.FormattingEnabled = true;
            // Shows each party through CompanyLayoutTexts.Party; items of any other type keep
            // their default text.
            parties.Format += delegate(object s, ListControlConvertEventArgs e)
                { CompanyInvoiceParty party = e.ListItem as CompanyInvoiceParty; if (party != null) e.Value = CompanyLayoutTexts.Party(party); };
            fields.AllowUserToAddRows = false;
            fields.AllowUserToResizeRows = false;
            fields.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            fields.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;
            fields.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            fields.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.True;
            fields.RowHeadersVisible = false;
            fields.BackgroundColor = Color.White;
            // The accept column's FillWeight matches weights[0], so the first SizeColumns pass
            // keeps it narrow.
            fields.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Accept", HeaderText = T("layColAccept"), FillWeight = 12F });
            fields.Columns.Add("Key", T("layColField"));
            fields.Columns.Add("Value", T("layColValue"));
            fields.Columns.Add("Existing", T("layColExisting"));
            fields.Columns.Add("Source", T("layColSource"));
            // Field label, existing value and source text are read-only, leaving Accept and Value
            // as the editable cells.
            fields.Columns[1].ReadOnly = true;
            fields.Columns[3].ReadOnly = true;
            fields.Columns[4].ReadOnly = true;
            // The last column fills what the others leave, which is why SizeColumns never sets its
            // width.
            fields.Columns[4].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            fields.ColumnWidthChanged += delegate(object s, DataGridViewColumnEventArgs e)
            {
                // Drags of the last, filling column are ignored, and so are changes SizeColumns
                // makes itself. Any other drag rewrites all five weights from the current widths,
                // floored at 1, so the next resize keeps the proportions the user chose.
                if (sizing || e.Column.Index >= weights.Length - 1) return;
                for (int i = 0; i < weights.Length; i++) weights[i] = Math.Max(1, fields.Columns[i].Width);
            };
            page.Controls.Add(fieldsIntro);
            page.Controls.Add(parties);
            page.Controls.Add(fieldsNone);
            page.Controls.Add(fields);
            page.Layout += delegate { ArrangeFields(page); };
            if (proposal != null) foreach (CompanyInvoiceParty party in proposal.Parties) parties.Items.Add(party);
            // No party is preselected, so the grid starts empty until the user picks one.
            parties.SelectedIndex = -1;
            parties.SelectedIndexChanged += delegate
            {
                // Rows are cleared first, so clearing the selection leaves an empty grid.
                fields.Rows.Clear();
                CompanyInvoiceParty party = parties.SelectedItem as CompanyInvoiceParty;
                if (party == null) return;
                if (proposal != null)
                {
                    // Applying the party's layout to the proposal changes what the canvas draws,
                    // hence the repaint.
                    CompanyInvoiceLayoutAnalysis.ApplyPartyLayout(proposal, party);
                    canvas.Invalidate();
                }
                foreach (CompanyInvoiceField field in party.Fields)
                {
                    // Cell order follows the columns: unchecked accept, label, proposed value,
                    // current profile value, and "page N: text" with the zero-based page shown
                    // from 1.
                    int row = fields.Rows.Add(
                        false, CompanyLayoutTexts.Field(field), field.Value, Existing(field.Key),
                        string.Format(T("layPage"), field.Page + 1) + ": " + field.SourceText);
                    // The row keeps its field so Draft can find the key and label again after the
                    // user edits the value.
                    fields.Rows[row].Tag = field;
                }
            };
        }

        // Lay out the party picker, its message and the mapping table relative to the tab,
        // scaled like every other control. Called on resize and whenever the form rescales.
        // The table takes every remaining pixel, so enlarging the window enlarges a field's value.
        void ArrangeFields(TabPage page)
        {
            // At 150 % on a 96-DPI screen S(10) is 15 and S(6) is 9, so margins and gaps grow with
            // the text.
            int sidePad = S(10), gap = S(6);
            int width = Math.Max(1, page.ClientSize.Width - 2 * sidePad);
            int y = sidePad;
            if (noParties)
            {
                // With no parties only the message is placed; the hidden controls keep their old
                // bounds.
                fieldsNone.SetBounds(sidePad, y, width, fieldsNone.GetPreferredSize(new Size(width, 0)).Height);
                return;
            }
            fieldsIntro.SetBounds(sidePad, y, width, fieldsIntro.GetPreferredSize(new Size(width, 0)).Height);
            y = fieldsIntro.Bottom + gap;
            parties.SetBounds(sidePad, y, Math.Min(width, S(650)), parties.Height);
            // The drop-down list may be wider than the box: the widest party text plus a scrollbar
            // and a little slack, capped at the tab's usable width and never narrower than the
            // box.
            parties.DropDownWidth = Math.Max(parties.Width,
                Math.Min(width, Widest(parties, parties.Font) + SystemInformation.VerticalScrollBarWidth + S(8)));
            y = parties.Bottom + gap;
            // The grid takes the height left below the picker but no less than S(60), so on a very
            // short tab it may reach past the bottom edge.
            fields.SetBounds(sidePad, y, width, Math.Max(S(60), page.ClientSize.Height - sidePad - y));
            // Column widths are recomputed after every resize because they are shares of the
            // grid's width.
            SizeColumns();
        }

        // Share the table's width among the columns by their weights, which follow the widths
        // the user has dragged. A column whose share would fall below its minimum width is held
        // at that minimum; the last column fills what is left.
        void SizeColumns()
        {
            // Skipped while already sizing, and also if the column count no longer matches the
            // weights.
            if (sizing || fields.Columns.Count != weights.Length) return;
            sizing = true;
            try
            {
                int columns = weights.Length;
                // Two pixels and a vertical scrollbar width are always held back, whether or not
                // the scrollbar is shown.
                int left = Math.Max(0, fields.ClientSize.Width - 2 - SystemInformation.VerticalScrollBarWidth);
                int[] width = new int[columns];
                // Each pass pins the first open column whose share would fall below its minimum
                // and shares the rest again. Example: with 600 pixels left, weights 12 and four
                // times 100 give the accept column 600 × 12 / 412 ≈ 17; with a minimum of 40 it is
                // pinned at 40, and the other four then share 560 as 140 each.
                var open = Enumerable.Range(0, columns).ToList();
                while (open.Count > 0)
                {
                    float sum = open.Sum(i => weights[i]);
                    int pinned = open.Where(i => left * weights[i] / sum < fields.Columns[i].MinimumWidth)
                                     .DefaultIfEmpty(-1).First();
                    // No open column is below its minimum, so the remaining shares stand.
                    if (pinned < 0) break;
                    width[pinned] = fields.Columns[pinned].MinimumWidth;
                    left -= width[pinned];
                    open.Remove(pinned);
                }
                // Columns still open share what is left in proportion to their weights, rounded
                // down; once the pinned columns have used up the width, they get 0 and are then
                // raised to their minimum below.
                if (open.Count > 0)
                {
                    float sum = open.Sum(i => weights[i]);
                    foreach (int i in open) width[i] = (int)Math.Floor(Math.Max(0, left) * weights[i] / sum);
                }
                // Every column but the last is set; the last column fills the remainder on its
                // own.
                for (int i = 0; i < columns - 1; i++)
                    fields.Columns[i].Width = Math.Max(fields.Columns[i].MinimumWidth, width[i]);
            }
            finally { sizing = false; }
        }

        /// <summary>
        /// Returns the profile's current value for a mapping key, which fills the grid's
        /// existing-value column.
        /// </summary>
        string Existing(string key)
        {
            switch (key)
            {
                case "company": return original.Company;
                case "address": return original.Address;
                case "phone": return original.Phone;
                case "email": return original.Email;
                case "activity": return original.Activity;
                case "capital": return original.Capital;
                case "rib": return original.Rib;
                case "bank": return original.Bank;
                // Any other key is looked up among the profile's identifiers; a key with no
                // identifier shows as empty.
                default:
                    CompanyIdentifier identifier = original.Identifiers.FirstOrDefault(x => x.Key == key);
                    return identifier == null ? "" : identifier.Value;
            }
        }

        /// <summary>
        /// Builds the designer tab: a wrapping toolbar, then a body with the source page on the
        /// left, the template canvas in the middle and the element list, property grid and binding
        /// picker on the right. The canvas, the list and the grid are kept pointing at the same
        /// selected element, and every edit repaints the canvas.
        /// </summary>
        void BuildDesigner()
        {
            TabPage page = new TabPage(T("layTabDesigner")) { Name = "layoutPageDesigner" };
            tabs.TabPages.Add(page);
            designerBar.Dock = DockStyle.Top;
            designerBar.WrapContents = true;
            designerBody.Dock = DockStyle.Fill;
            page.Controls.Add(designerBody);
            page.Controls.Add(designerBar);
            // The page-properties object wraps the current template; a later standard-layout reset
            // leaves it pointing at the template it was built for.
            designerBar.Controls.Add(Button("layoutPageTable", T("layPageTable"),
                delegate { properties.SelectedObject = new CompanyPageProperties(template); canvas.Invalidate(); }));
            // New text starts neither included nor reviewed, while new lines and boxes start
            // included and reviewed, with heights of 2 and 50.
            designerBar.Controls.Add(Button("layoutAddText", T("layAddText"),
                delegate { Add(new CompanyTemplateElement { Name = T("layNewText"), Included = false, Reviewed = false }); }));
            designerBar.Controls.Add(Button("layoutAddLine", T("layAddLine"),
                delegate { Add(new CompanyTemplateElement { Name = T("layNewLine"), Kind = "Line", Height = 2, Included = true, Reviewed = true }); }));
            designerBar.Controls.Add(Button("layoutAddBox", T("layAddBox"),
                delegate { Add(new CompanyTemplateElement { Name = T("layNewBox"), Kind = "Box", Height = 50, Included = true, Reviewed = true }); }));
            designerBar.Controls.Add(Button("layoutDelete", T("layDelete"), delegate
            {
                CompanyTemplateElement element = elements.SelectedItem as CompanyTemplateElement;
                // Deleting drops the element from the template and rebuilds the list; with the old
                // selection gone, RefreshElements selects the first remaining element.
                if (element != null) { template.Elements.Remove(element); RefreshElements(); }
            }));
            designerBar.Controls.Add(Button("layoutChooseLogo", T("layLogo"), ChooseLogo));
            designerBar.Controls.Add(Button("layoutCrop", T("layCrop"), Crop));
            designerBar.Controls.Add(Button("layoutSourceText", T("laySourceText"), SourceText));
            designerBar.Controls.Add(Button("layoutStandard", T("layStandard"), delegate
            {
                // Replacing the whole template with the standard one asks first and does nothing
                // unless the answer is OK.
                if (Quiet.Box(this, T("layStandardAsk"), T("layCaption"),
                    MessageBoxButtons.OKCancel, MessageBoxIcon.None) != DialogResult.OK) return;
                template = CompanyInvoiceTemplate.Standard();
                RefreshElements();
            }));
            canvas.Dock = DockStyle.Fill;
            sourceSplitter.Dock = DockStyle.Left;
            sourceColumn.Dock = DockStyle.Left;
            fieldSplitter.Dock = DockStyle.Right;
            fieldColumn.Dock = DockStyle.Right;
            sourceSplitter.BackColor = fieldSplitter.BackColor = Color.FromArgb(200, 196, 188);
            // Docking is applied from the last control added back to the first, so the field
            // column and its splitter go right, the source column and its splitter go left, and
            // the canvas fills the middle with each splitter beside it.
            designerBody.Controls.Add(canvas);
            designerBody.Controls.Add(sourceSplitter);
            designerBody.Controls.Add(sourceColumn);
            designerBody.Controls.Add(fieldSplitter);
            designerBody.Controls.Add(fieldColumn);
            source.Dock = DockStyle.Fill;
            sourceColumn.Controls.Add(source);
            // The page picker sits above the source view inside the left column.
            pages.Dock = DockStyle.Top;
            pages.DropDownStyle = ComboBoxStyle.DropDownList;
            pages.FormattingEnabled = true;
            pages.Format += delegate(object s, ListControlConvertEventArgs e)
                { CompanySourcePage sourcePage = e.ListItem as CompanySourcePage; if (sourcePage != null) e.Value = string.Format(T("layPage"), sourcePage.Number + 1); };
            sourceColumn.Controls.Add(pages);
            pages.SelectedIndexChanged += delegate
            {
                // Changing page clears the old selection, because its coordinates belong to the
                // previous page.
                source.Page = pages.SelectedItem as CompanySourcePage;
                source.Selection = RectangleF.Empty;
                source.LoadPage();
            };
            // The canvas gets the same template, assets dictionary and store as this form, not
            // copies.
            canvas.Template = template;
            canvas.Assets = assets;
            canvas.Ims = ims;
            // Clicking on the canvas selects the same element in the list and in the property
            // grid.
            canvas.SelectionChanged += delegate { elements.SelectedItem = canvas.Selected; properties.SelectedObject = canvas.Selected; };
            canvas.GeometryChanged += delegate { properties.Refresh(); };
            properties.Dock = DockStyle.Fill;
            properties.ToolbarVisible = false;
            elements.Dock = DockStyle.Top;
            elements.FormattingEnabled = true;
            elements.Format += delegate(object s, ListControlConvertEventArgs e)
                { CompanyTemplateElement element = e.ListItem as CompanyTemplateElement; if (element != null) e.Value = CompanyLayoutTexts.Element(element); };
            bindingCaption.Dock = DockStyle.Bottom;
            bindingCaption.AutoSize = false;
            bindingCaption.Text = T("layBinding");
            bindings.Dock = DockStyle.Bottom;
            bindings.DropDownStyle = ComboBoxStyle.DropDownList;
            bindings.FormattingEnabled = true;
            bindings.Format += delegate(object s, ListControlConvertEventArgs e)
                { e.Value = CompanyLayoutTexts.Binding(Convert.ToString(e.ListItem)); };
            // The binding picker lists every renderer binding plus a "company.id:" entry for each
            // identifier of the incoming profile.
            bindings.Items.AddRange(CompanyTemplateRenderer.Bindings.Cast<object>().ToArray());
            foreach (CompanyIdentifier identifier in original.Identifiers) bindings.Items.Add("company.id:" + identifier.Key);
            // Docking order again: the binding picker ends up at the very bottom, its caption
            // above it, the element list at the top and the property grid in between.
            fieldColumn.Controls.Add(properties);
            fieldColumn.Controls.Add(elements);
            fieldColumn.Controls.Add(bindingCaption);
            fieldColumn.Controls.Add(bindings);
            // The toolbar wraps its buttons, so its height is the wrapped preferred height for the
            // tab's width.
            page.Layout += delegate { designerBar.Height = designerBar.GetPreferredSize(
                new Size(Math.Max(1, page.ClientSize.Width), 0)).Height; };
            designerBody.Layout += delegate { ArrangeColumns(); };
            fieldColumn.Layout += delegate { ArrangeFieldColumn(); };
            elements.SelectedIndexChanged += delegate
            {
                CompanyTemplateElement element = elements.SelectedItem as CompanyTemplateElement;
                properties.SelectedObject = element;
                canvas.Selected = element;
                // The binding is copied into the picker under the syncing flag so the picker's
                // handler ignores this change.
                syncing = true;
                bindings.SelectedItem = element == null ? "" : element.Binding;
                syncing = false;
                canvas.Invalidate();
            };
            bindings.SelectedIndexChanged += delegate
            {
                // Ignore changes caused by the element list; only a pick by the user updates the
                // element.
                if (syncing) return;
                CompanyTemplateElement element = elements.SelectedItem as CompanyTemplateElement;
                if (element == null) return;
                element.Binding = Convert.ToString(bindings.SelectedItem);
                // A bound element loses its fixed text and is marked included and reviewed, since
                // the binding now supplies its content.
                if (element.Binding != "") { element.Text = ""; element.Included = true; element.Reviewed = true; }
                properties.Refresh();
                // Passing false keeps the current selection instead of jumping to the first
                // element.
                RefreshElements(false);
            };
            // Any property edit repaints the canvas and refreshes the list, whose item text may
            // depend on the edited values.
            properties.PropertyValueChanged += delegate { canvas.Invalidate(); RefreshElements(false); };
        }

        /// <summary>
        /// Width the two side columns and the page share, after both splitters.
        /// </summary>
        int Room() { return designerBody.ClientSize.Width - 2 * sourceSplitter.Width; }

        /// <summary>
        /// Turns a column width into a share of the room, clamped to 5–70 %: 300 pixels of a
        /// 1000-pixel room give 0.3. With no room yet it returns 0.2.
        /// </summary>
        double Share(int width)
        {
            int room = Room();
            return room <= 0 ? 0.2 : Math.Max(0.05, Math.Min(0.70, (double)width / room));
        }

        // Remember a split the user has dragged as a share of the room, then fit both side
        // columns so the page between them keeps its minimum width. The window itself is
        // never changed here
        void ArrangeColumns()
        {
            // A width that differs from the one last set here can only come from a splitter drag,
            // so it becomes the new share.
            if (lastSide >= 0 && sourceColumn.Width != lastSide) sourceShare = Share(sourceColumn.Width);
            if (lastField >= 0 && fieldColumn.Width != lastField) fieldShare = Share(fieldColumn.Width);
            int splitter = S(5);
            sourceSplitter.Width = splitter;
            fieldSplitter.Width = splitter;
            int room = designerBody.ClientSize.Width - 2 * splitter;
            if (room <= 0) return;
            // The field column needs at least S(260), or more when the widest element text needs
            // it, but that extra is capped at 45 % of the room. Example at 1:1 scale: a 200-pixel
            // element text plus a 17-pixel scrollbar and 10 gives 227, so the minimum stays 260.
            int fieldMinimum = Math.Max(S(260), Math.Min(elementsWidth + SystemInformation.VerticalScrollBarWidth + S(4) + 6, room * 9 / 20));
            int sourceMinimum = S(160);
            int pageMinimum = S(220);
            int field = Math.Max(fieldMinimum, (int)Math.Round(room * fieldShare));
            int side = Math.Max(sourceMinimum, (int)Math.Round(room * sourceShare));
            // Any overflow is taken first from the source column down to its minimum, then from
            // the field column. Example with 600 pixels of room: field 260, side 162, page minimum
            // 220 gives an excess of 42; the side drops to 160 and the remaining 40 cannot be
            // taken, so the page gets 180.
            int excess = field + side + pageMinimum - room;
            if (excess > 0)
            {
                int take = Math.Min(excess, side - sourceMinimum);
                side -= take;
                excess -= take;
            }
            if (excess > 0)
            {
                int take = Math.Min(excess, field - fieldMinimum);
                field -= take;
            }
            // Side columns never take more than three quarters of the room, even below their
            // minimums. Example: with 300 pixels of room, 260 + 160 exceeds 225, so both are
            // scaled by 225 / 420 to 139 and 85.
            if (field + side > room * 3 / 4)
            {
                double scale = room * 0.75 / (field + side);
                field = (int)(field * scale);
                side = (int)(side * scale);
            }
            sourceColumn.Width = side;
            fieldColumn.Width = field;
            // The widths are recorded after assignment, so the next pass can tell a user drag from
            // its own sizing.
            lastSide = sourceColumn.Width;
            lastField = fieldColumn.Width;
            // Splitter limits never exceed the current widths, so a splitter never starts in a
            // position it forbids.
            sourceSplitter.MinSize = Math.Min(sourceMinimum, side);
            sourceSplitter.MinExtra = Math.Min(pageMinimum, Math.Max(1, room - field - side));
            fieldSplitter.MinSize = Math.Min(fieldMinimum, field);
            fieldSplitter.MinExtra = sourceSplitter.MinExtra;
        }

        /// <summary>
        /// Places the element list and property grid between the top and the binding picker.
        /// Example: with 500 pixels of room, 16-pixel items and a 15-pixel font, the list gets the
        /// larger of four rows or two fifths, 200, limited by the 108 pixels kept for six grid
        /// rows, and the grid gets the remaining 300.
        /// </summary>
        void ArrangeFieldColumn()
        {
            int width = Math.Max(1, fieldColumn.ClientSize.Width);
            bindingCaption.Height = bindingCaption.GetPreferredSize(new Size(width, 0)).Height;
            int room = fieldColumn.ClientSize.Height - bindingCaption.Height - bindings.Height;
            int row = elements.ItemHeight;
            int minimum = Math.Min(room, row * 2 + 4);
            int property = 6 * (properties.Font.Height + 2) + 6;
            elements.Height = Math.Max(0, Math.Min(room,
                Math.Max(minimum, Math.Min(Math.Max(row * 4 + 4, room * 2 / 5), room - property))));
            // The grid's help pane shows only when at least fifteen lines of the form font fit
            // under the list.
            properties.HelpVisible = room - elements.Height >= Font.Height * 15;
            // The binding drop-down is widened to the widest binding text plus a scrollbar, capped
            // at the screen's working width and never narrower than the box.
            bindings.DropDownWidth = Math.Max(Math.Max(1, bindings.Width),
                Math.Min(Screen.FromControl(this).WorkingArea.Width, bindingsWidth + SystemInformation.VerticalScrollBarWidth + S(8)));
        }

        /// <summary>
        /// Builds the preview tab: refresh and print buttons over a WebView2 that is created lazily
        /// by Preview.
        /// </summary>
        void BuildPreview()
        {
            TabPage tab = new TabPage(T("layTabPreview")) { Name = "layoutPagePreview" };
            tabs.TabPages.Add(tab);
            previewBar.Dock = DockStyle.Top;
            previewBar.WrapContents = true;
            previewBar.Controls.Add(Button("layoutRefreshPreview", T("layRefresh"), Preview));
            previewBar.Controls.Add(Button("layoutPrint", T("layPrint"), delegate
            {
                // Printing uses the browser's own dialog once it is ready; before that it asks the
                // shell to open the last preview file.
                if (preview != null && preview.CoreWebView2 != null) preview.CoreWebView2.ShowPrintUI();
                else if (previewPath != "") System.Diagnostics.Process.Start(previewPath);
            }));
            tab.Controls.Add(previewBar);
            preview = new WebView2 { Name = "layoutPreviewView", Dock = DockStyle.Fill, AllowExternalDrop = false };
            // The browser keeps its profile in a fixed folder under the user's temp path, shared
            // by every instance.
            preview.CreationProperties = new CoreWebView2CreationProperties { UserDataFolder = Path.Combine(Path.GetTempPath(), "KKCompanyPreviewBrowser") };
            tab.Controls.Add(preview);
            preview.BringToFront();
            tab.Layout += delegate { previewBar.Height = previewBar.GetPreferredSize(new Size(Math.Max(1, tab.ClientSize.Width), 0)).Height; };
        }

        /// <summary>
        /// Footer and status heights follow their wrapped text at the current client width.
        /// </summary>
        void ArrangeWindow()
        {
            int width = Math.Max(1, ClientSize.Width);
            footer.Height = footer.GetPreferredSize(new Size(width, 0)).Height;
            status.Height = status.GetPreferredSize(new Size(width, 0)).Height;
        }

        /// <summary>
        /// Re-lays the form because the new status text may wrap onto more or fewer lines.
        /// </summary>
        void Status(string text)
        {
            status.Text = text;
            PerformLayout();
        }

        internal int TextPercent { get { return percent; } }

        /// <summary>
        /// Example: with unit 1.875, S(10) is 18.75 rounded to 19.
        /// </summary>
        int S(int pixels) { return (int)Math.Round(pixels * unit); }

        /// <summary>
        /// Drops any previous controller before subscribing, so one form never listens twice;
        /// without a controller the stored preference sets the size.
        /// </summary>
        internal void FollowTextSize(ReadabilityController controller)
        {
            Unfollow();
            textSize = controller;
            if (controller != null) { controller.ExcludeDialog(this); controller.Changed += TextSizeChanged; }
            ApplyTextSize(controller != null ? controller.Percent : ReadabilityPreference.Read());
        }

        /// <summary>
        /// Called on close and in Dispose, so a longer-lived controller keeps no handler into a
        /// closed form.
        /// </summary>
        void Unfollow()
        {
            if (textSize != null) textSize.Changed -= TextSizeChanged;
            textSize = null;
        }

        /// <summary>
        /// Ignores changes that arrive while or after the form is being disposed.
        /// </summary>
        void TextSizeChanged(object sender, EventArgs e)
        {
            if (!IsDisposed && !Disposing && textSize != null) ApplyTextSize(textSize.Percent);
        }

        // Resize the whole form for the chosen percentage without moving it.
        // The tree is laid out once, after the last control has been resized.
        internal void ApplyTextSize(int value)
        {
            // The two native calls around the work run only for a visible form with a handle, and
            // the second sits in finally so it is sent even when resizing throws.
            value = ReadabilityPreference.Normalize(value);
            bool redraw = IsHandleCreated && Visible;
            if (redraw) CompanyLayoutNative.SendMessage(Handle, 11, IntPtr.Zero, IntPtr.Zero);
            try
            {
                SuspendTree(this);
                try
                {
                    percent = value;
                    // Example: 125 % on a screen whose Dpi() is 144 gives 1.25 × 1.5 = 1.875, and
                    // the font becomes 9 × 1.25 = 11.25 points.
                    unit = value / 100F * CompanyLayoutNative.Dpi() / 96F;
                    Font font = new Font(FamilyName(), 9F * value / 100F);
                    // Kept for Dispose, since the form and its children go on using this font.
                    fonts.Add(font);
                    ScaleMetrics(font);
                    Font = font;
                    // Tab headers are sized from the height of "Ag" in the new font plus S(7);
                    // width 0 lets each tab size to its text.
                    tabs.ItemSize = new Size(0, TextRenderer.MeasureText("Ag", font).Height + S(7));
                    // Remeasured because list texts get wider with the font.
                    ExtentOfElements();
                    // Before the handle exists the screen is not known, so the minimum size waits
                    // for a later call or FitToScreen.
                    if (IsHandleCreated) MinimumSize = Smallest(Screen.FromControl(this).WorkingArea);
                }
                finally { ResumeTree(this); }
            }
            finally
            {
                if (redraw)
                {
                    CompanyLayoutNative.SendMessage(Handle, 11, (IntPtr)1, IntPtr.Zero);
                    CompanyLayoutNative.RedrawWindow(Handle, IntPtr.Zero, IntPtr.Zero, 0x0585);
                }
            }
            // Open approval dialogs are restyled from a copy of the list, after the form has its
            // new font.
            foreach (Form approval in approvals.ToArray()) if (!approval.IsDisposed) StyleApproval(approval);
        }

        static string FamilyName()
        {
            // For Chinese (index 4), a YaHei face is preferred when installed, otherwise Segoe UI is used.
            // The check results are cached per name for the whole process, because enumerating
            // installed fonts is slow.
            if (L.Cur == 4) foreach (string name in new[] { "Microsoft YaHei UI", "Microsoft YaHei" })
                if (Installed(name)) return name;
            return "Segoe UI";
        }

        /// <summary>
        /// Looks the family up once and caches the answer, found or not.
        /// </summary>
        static bool Installed(string name)
        {
            bool found;
            if (!installed.TryGetValue(name, out found))
            {
                using (InstalledFontCollection fonts = new InstalledFontCollection())
                    found = fonts.Families.Any(f => f.Name == name);
                installed[name] = found;
            }
            return found;
        }

        // Reapply the fixed paddings, minimum sizes and column floors for the current zoom
        void ScaleMetrics(Font font)
        {
            // Every registered button gets paddings and a minimum size scaled to the text.
            foreach (Button button in buttons.ToArray())
            {
                button.Padding = new Padding(S(6), S(2), S(6), S(2));
                button.Margin = new Padding(S(3));
                button.MinimumSize = new Size(S(64), S(30));
            }
            footer.Padding = new Padding(S(6));
            designerBar.Padding = new Padding(S(5));
            previewBar.Padding = new Padding(S(4));
            status.Padding = new Padding(S(8));
            bindingCaption.Padding = new Padding(S(2), S(6), S(2), S(3));
            // Raising minimum widths can resize columns; the flag keeps those changes out of
            // weights.
            sizing = true;
            try
            {
                foreach (DataGridViewColumn column in fields.Columns)
                {
                    // Headers wrap at spaces, so a column needs only its widest word plus padding:
                    // S(14) for the check box column, S(30) otherwise, and at least S(24).
                    int padding = S(column is DataGridViewCheckBoxColumn ? 14 : 30);
                    string[] words = (column.HeaderText ?? "").Split(' ');
                    column.MinimumWidth = Math.Max(S(24), words.Select(w => TextRenderer.MeasureText(w, font).Width).DefaultIfEmpty(0).Max() + padding);
                }
            }
            finally { sizing = false; }
        }

        /// <summary>
        /// Suspends the whole tree, parents before children, so no resize in ApplyTextSize lays out
        /// early.
        /// </summary>
        static void SuspendTree(Control root)
        {
            root.SuspendLayout();
            foreach (Control child in root.Controls) SuspendTree(child);
        }

        /// <summary>
        /// Children resume first, so each parent's final layout sees its children's settled sizes.
        /// </summary>
        static void ResumeTree(Control root)
        {
            foreach (Control child in root.Controls) ResumeTree(child);
            root.ResumeLayout(true);
        }

        /// <summary>
        /// Example: at 150 % on a 144-DPI screen the scale is 150 / 110 × 1.5 ≈ 2.05, asking for
        /// about 2900 × 1920, which is then capped to the working area of the screen the near
        /// control is on, or of the primary screen.
        /// </summary>
        internal void FitToScreen(Control near)
        {
            Rectangle area = (near != null ? Screen.FromControl(near) : Screen.PrimaryScreen).WorkingArea;
            float scale = Math.Max(1F, percent / 110F) * CompanyLayoutNative.Dpi() / 96F;
            MinimumSize = Smallest(area);
            Size = new Size(Math.Min((int)(1420 * scale), area.Width), Math.Min((int)(940 * scale), area.Height));
        }

        /// <summary>
        /// Percentages up to 110 % keep 900 × 620 at 96 DPI; above that the size grows but stops at
        /// 1024 × 700 before DPI scaling. Example: 150 % gives min(1227, 1024) by min(852, 700),
        /// and the working area caps both.
        /// </summary>
        Size Smallest(Rectangle area)
        {
            float dpi = CompanyLayoutNative.Dpi() / 96F;
            float requested = Math.Max(1F, percent / 110F);
            return new Size(
                Math.Min(area.Width, (int)(Math.Min(900 * requested, 1024) * dpi)),
                Math.Min(area.Height, (int)(Math.Min(620 * requested, 700) * dpi)));
        }

        /// <summary>
        /// Returns the widest display text among the items of a ListBox, or else of the list as a
        /// ComboBox; an empty list gives 0.
        /// </summary>
        static int Widest(ListControl list, Font font)
        {
            int width = 0;
            ListBox box = list as ListBox;
            System.Collections.IEnumerable items = box != null ? (System.Collections.IEnumerable)box.Items : ((ComboBox)list).Items;
            foreach (object item in items) width = Math.Max(width, TextRenderer.MeasureText(list.GetItemText(item), font).Width);
            return width;
        }

        // Measure the widest element and binding, so the element list scrolls sideways far
        // enough and the binding picker drops its list wide enough
        void ExtentOfElements()
        {
            // The 4 extra pixels keep the last character clear of the edge when scrolled fully
            // right.
            elementsWidth = Widest(elements, elements.Font);
            elements.HorizontalExtent = elementsWidth + 4;
            bindingsWidth = Widest(bindings, bindings.Font);
        }

        /// <summary>
        /// The new element is appended to the template and then selected, which also shows it in
        /// the property grid and on the canvas.
        /// </summary>
        void Add(CompanyTemplateElement element)
        {
            template.Elements.Add(element);
            RefreshElements();
            elements.SelectedItem = element;
        }

        void RefreshElements() { RefreshElements(true); }

        /// <summary>
        /// Rebuilds the list from the template, keeping the selected element if it is still there;
        /// otherwise, when selectLast is true, the first element is selected.
        /// </summary>
        void RefreshElements(bool selectLast)
        {
            object selected = elements.SelectedItem;
            elements.BeginUpdate();
            elements.Items.Clear();
            foreach (CompanyTemplateElement element in template.Elements) elements.Items.Add(element);
            elements.EndUpdate();
            int widest = elementsWidth;
            ExtentOfElements();
            // A different widest text changes the field column's minimum, so the designer columns
            // are arranged again.
            if (widest != elementsWidth) designerBody.PerformLayout();
            // The selection is matched by reference, so a replaced template never reselects an old
            // element.
            if (selected != null && elements.Items.Contains(selected)) elements.SelectedItem = selected;
            else if (selectLast && elements.Items.Count > 0) elements.SelectedIndex = 0;
            // Handing the template over again covers the case where the standard-layout button
            // replaced it.
            canvas.Template = template;
            canvas.Invalidate();
        }

        /// <summary>
        /// Builds the profile that Preview shows and Save stores: a clone of the incoming profile
        /// with each checked row's trimmed value applied. EndEdit commits a cell still being edited
        /// first, so its text is not lost.
        /// </summary>
        CompanyProfile Draft()
        {
            fields.EndEdit();
            CompanyProfile profile = CompanyProfileStore.Clone(original);
            foreach (DataGridViewRow row in fields.Rows)
            {
                // A cell that has never been checked holds null and counts as unchecked.
                if (!Convert.ToBoolean(row.Cells[0].Value ?? false)) continue;
                CompanyInvoiceField field = (CompanyInvoiceField)row.Tag;
                // An empty or null cell becomes an empty value.
                string value = Convert.ToString(row.Cells[2].Value).Trim();
                switch (field.Key)
                {
                    case "company": profile.Company = value; break;
                    case "address": profile.Address = value; break;
                    case "phone": profile.Phone = value; break;
                    case "email": profile.Email = value; break;
                    case "activity": profile.Activity = value; break;
                    case "capital": profile.Capital = value; break;
                    case "rib": profile.Rib = value; break;
                    case "bank": profile.Bank = value; break;
                    default:
                        CompanyIdentifier identifier = profile.Identifiers.FirstOrDefault(x => x.Key == field.Key);
                        // A key with no matching identifier adds one, using the field's key and
                        // label.
                        if (identifier == null) { identifier = new CompanyIdentifier { Key = field.Key, Label = field.Label }; profile.Identifiers.Add(identifier); }
                        identifier.Value = value; break;
                }
            }
            return profile;
        }

        /// <summary>
        /// Renders the current draft to a file and shows it in the preview tab. It returns at the
        /// first await, so the button wrapper cannot catch later failures; they are caught here
        /// instead.
        /// </summary>
        async void Preview()
        {
            try
            {
                CompanyProfile draft = Draft();
                previewPath = CompanyTemplateRenderer.Preview(ims, template, draft, assets);
                // Index 2 is the preview tab in the constructor's build order.
                tabs.SelectedIndex = 2;
                await preview.EnsureCoreWebView2Async();
                preview.CoreWebView2.Settings.AreDevToolsEnabled = false;
                preview.CoreWebView2.Settings.IsWebMessageEnabled = false;
                // Every permission the page requests is denied; this runs on each preview, after
                // the browser is ready.
                preview.CoreWebView2.PermissionRequested += delegate(object s, CoreWebView2PermissionRequestedEventArgs e)
                { e.State = CoreWebView2PermissionState.Deny; };
                preview.Source = new Uri(previewPath);
                Status(T("layStatusPreview"));
            }
            catch (Exception ex)
            {
                // If the browser fails but the file exists, the user can still open it outside the
                // form.
                Status(ex.Message + " " + T("layPreviewFailed"));
                if (previewPath != "" && File.Exists(previewPath))
                {
                    // The fallback button is created once and kept for later failures.
                    if (openPreview == null)
                    {
                        TabPage preparedTab = tabs.TabPages[2];
                        openPreview = Button("layoutOpenPreview", T("layOpenPreview"),
                            delegate { System.Diagnostics.Process.Start(previewPath); });
                        openPreview.Dock = DockStyle.Bottom;
                        preparedTab.Controls.Add(openPreview);
                        // Rescaling registers the new button's padding and minimum size.
                        ScaleMetrics(Font);
                    }
                    return;
                }
                Quiet.Box(this, ex.Message, T("layPreviewCaption"), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
        }

        /// <summary>
        /// Saves only after the caller holds the settings.manage right; if any step throws, the
        /// button wrapper shows the message and the dialog stays open with Result unchanged.
        /// </summary>
        void Save()
        {
            EmployeeAccess.Require("settings.manage");
            CompanyProfile saved = Draft();
            CompanyTemplateStore.Validate(template);
            // A render with synthetic data comes after validation and before the store call, so a
            // render failure stops the save before anything is stored.
            CompanyTemplateRenderer.Render(ims, template, saved, CompanyTemplateRenderer.Synthetic(), false, assets);
            // The sample's source path is passed only when there is a proposal; otherwise an empty
            // string.
            CompanyInvoiceTemplate stored = CompanyTemplateStore.Save(ims, template, assets, proposal == null ? "" : proposal.SourcePath);
            saved.TemplateId = stored.Id;
            saved.TemplateVersion = stored.Version;
            // The saved profile carries the stored template's id and version, which the
            // constructor uses to load it next time.
            Result = saved;
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Turns the text under the current selection into a new text element. Text runs
        /// intersecting the region are ordered by Y, then by X, and joined by newlines; with no
        /// page it does nothing, and an empty selection or no text found throws a message for the
        /// button wrapper.
        /// </summary>
        void SourceText()
        {
            if (source.Page == null) return;
            RectangleF region = source.Selection;
            if (region.IsEmpty) throw new IOException(T("layNeedTextRegion"));
            List<CompanySourceText> found = source.Page.Text.Where(x =>
                region.IntersectsWith(new RectangleF((float)x.X, (float)x.Y, (float)x.Width, (float)x.Height)))
                .OrderBy(x => x.Y).ThenBy(x => x.X).ToList();
            if (found.Count == 0) throw new IOException(T("layNoTextInRegion"));
            // The element takes the selected region's position and size and starts neither
            // included nor reviewed.
            Add(new CompanyTemplateElement
            {
                Name = T("laySelectedText"), Text = string.Join("\n", found.Select(x => x.Text).ToArray()),
                X = region.X, Y = region.Y, Width = region.Width, Height = region.Height,
                Included = false, Reviewed = false
            });
        }

        /// <summary>
        /// Cuts the selected region out of the rendered page image and offers it as an image
        /// element. Selections cover at most half the page area; larger ones throw a message.
        /// </summary>
        void Crop()
        {
            RectangleF rect = source.Selection;
            if (source.Page == null || source.Image == null || rect.IsEmpty) throw new IOException(T("layNeedCropRegion"));
            RectangleF selected = source.Selection;
            if (selected.Width * selected.Height > source.Page.Width * source.Page.Height * 0.5)
                throw new IOException(T("layCropTooBig"));
            // Page coordinates are scaled to image pixels per axis. Example: a page 595 wide shown
            // by an image 1240 wide maps X 100 to 208.4, truncated to 208; width and height are at
            // least 1.
            int px = (int)(selected.X / source.Page.Width * source.Image.Width), py = (int)(selected.Y / source.Page.Height * source.Image.Height);
            int pw = Math.Max(1, (int)(selected.Width / source.Page.Width * source.Image.Width)), ph = Math.Max(1, (int)(selected.Height / source.Page.Height * source.Image.Height));
            using (Bitmap bitmap = new Bitmap(pw, ph))
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                // The bitmap is disposed after ApproveImage returns, by which time an approved
                // crop has already been copied into assets as PNG bytes.
                graphics.DrawImage(source.Image, new Rectangle(0, 0, pw, ph), new Rectangle(px, py, pw, ph), GraphicsUnit.Pixel);
                ApproveImage(bitmap, selected);
            }
        }

        /// <summary>
        /// Lets the user pick an image file and offers it as a logo element. A cancelled picker
        /// does nothing.
        /// </summary>
        void ChooseLogo()
        {
            using (OpenFileDialog picker = new OpenFileDialog
            {
                Filter = T("layLogoFilter") + "|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff"
            })
                if (picker.ShowDialog(this) == DialogResult.OK)
                {
                    // Files over 8 MiB are refused before decoding.
                    if (new FileInfo(picker.FileName).Length > 8 * 1024 * 1024) throw new IOException(T("layLogoTooLarge"));
                    using (Image image = Image.FromFile(picker.FileName))
                    {
                        // The product is taken as long so very large dimensions cannot overflow;
                        // more than 12,000,000 pixels, such as 4000 × 3000 plus one, is refused.
                        if ((long)image.Width * image.Height > 12000000L) throw new IOException(T("layLogoTooMany"));
                        // The logo is placed at 36,36 with width 120 and a height following the
                        // aspect ratio, capped at 120. Example: 400 × 100 gives 30, 100 × 400
                        // gives 120.
                        ApproveImage(image, new RectangleF(36, 36, 120, Math.Min(120, 120F * image.Height / image.Width)));
                    }
                }
        }

        // One dialog approves both a cropped region and a chosen logo.
        internal Form BuildApproval(Image image)
        {
            // The dialog shows the image zoomed to fit, with the approve button closing it with
            // OK; it is tracked in approvals so later text-size changes restyle it.
            Form check = new Form
            {
                Name = "layoutApproval", Text = T("layApproveTitle"), StartPosition = FormStartPosition.CenterParent,
                AutoScaleMode = AutoScaleMode.None, MinimizeBox = false, ShowInTaskbar = false, BackColor = BackColor
            };
            PictureBox picture = new PictureBox { Name = "layoutApprovalPicture", Dock = DockStyle.Fill, Image = image, SizeMode = PictureBoxSizeMode.Zoom };
            check.Controls.Add(picture);
            Label note = new Label { Name = "layoutApprovalText", Dock = DockStyle.Top, AutoSize = false, Text = T("layApproveText") };
            check.Controls.Add(note);
            Button use = new Button { Name = "layoutApprovalUse", Text = T("layApproveUse"),
                Dock = DockStyle.Bottom, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                UseMnemonic = false, DialogResult = DialogResult.OK };
            check.Controls.Add(use);
            check.Layout += delegate { note.Height = note.GetPreferredSize(new Size(Math.Max(1, check.ClientSize.Width), 0)).Height; };
            StyleApproval(check);
            // Removal on both close and dispose keeps the list free of dead dialogs however the
            // dialog ends.
            approvals.Add(check);
            check.FormClosed += delegate { approvals.Remove(check); };
            check.Disposed += delegate { approvals.Remove(check); };
            if (textSize != null) textSize.ExcludeDialog(check);
            return check;
        }

        void StyleApproval(Form check)
        {
            // A dialog keeps a size the user has given it; otherwise it is sized again
            // for the current zoom.
            Rectangle area = Screen.FromControl(this).WorkingArea;
            // Tag holds the size last assigned here; a current size that matches it, or a missing
            // tag, means the user has not resized the dialog.
            bool fresh = !(check.Tag is Size) || (Size)check.Tag == check.Size;
            check.SuspendLayout();
            try
            {
                check.Font = Font;
                check.MinimumSize = new Size(Math.Min(S(420), area.Width), Math.Min(S(300), area.Height));
                if (fresh) { check.Size = new Size(Math.Min(S(620), area.Width), Math.Min(S(440), area.Height)); check.Tag = check.Size; }
                Control note = check.Controls["layoutApprovalText"];
                if (note != null) note.Padding = new Padding(S(8));
                Control use = check.Controls["layoutApprovalUse"];
                if (use != null) { use.MinimumSize = new Size(0, S(38)); use.Padding = new Padding(S(6), S(2), S(6), S(2)); }
            }
            finally { check.ResumeLayout(true); }
        }

        /// <summary>
        /// Shows the approval dialog and, on OK, stores the image as PNG under a new name in assets
        /// and adds an image element covering the given rectangle. Any other result adds nothing.
        /// </summary>
        void ApproveImage(Image image, RectangleF rect)
        {
            using (Form check = BuildApproval(image))
            {
                Quiet.Place(check, this);
                if (check.ShowDialog(this) != DialogResult.OK) return;
                // A GUID in "N" form, 32 hexadecimal digits, gives each asset a name that does not
                // collide with earlier ones.
                string asset = Guid.NewGuid().ToString("N") + ".png";
                using (MemoryStream stream = new MemoryStream())
                {
                    image.Save(stream, ImageFormat.Png);
                    // Stored by key, so the canvas, renderer and store find the bytes through the
                    // element's Asset name.
                    assets[asset] = stream.ToArray();
                }
                Add(new CompanyTemplateElement
                {
                    Name = T("layBranding"), Kind = "Image", Asset = asset,
                    X = rect.X, Y = rect.Y, Width = rect.Width, Height = rect.Height, Included = true, Reviewed = true
                });
            }
        }

        /// <summary>
        /// Stops following text-size changes and releases the proposal before the controls go.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing) { Unfollow(); if (proposal != null) proposal.Dispose(); }
            base.Dispose(disposing);
            // Fonts are disposed only after the base has disposed the controls that used them.
            if (disposing) { foreach (Font font in fonts) font.Dispose(); fonts.Clear(); }
        }
    }
}
