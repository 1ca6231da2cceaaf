/*
 * A WinForms panel that lists related variants of one chosen part and shows the selected variant's
 * configuration, evidence, source links, research notes and optional stock text. ShowPart clears
 * the views, checks access, gets a catalog from the injected factory and calls Related. Render
 * then fills the list and research tab, and ShowSelected builds the evidence text and link choices
 * for the selected row. While a part is shown, access is rechecked on every button action, on a
 * 500 ms timer and on PlanAccess and EmployeeAccess Changed events; losing access clears
 * everything and disables the control. The rendering flag stops list selection events from
 * rebuilding details while Render repopulates the list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace ValroLor {

public sealed class RelatedVariantsView : UserControl {
    /// <summary>
    /// Combo box item; ToString returns Label, so the ComboBox shows the label while the URL stays
    /// attached to the choice.
    /// </summary>
    private sealed class SourceChoice {
        internal string Url;
        internal string Label;
        public override string ToString() { return Label; }
    }

    private readonly Func<PartVariantCatalog> factory;
    private readonly Action<string, string> openPart;
    private readonly Func<string, string, string> stockText;
    /// <summary>
    /// Ticks call RefreshAccess; ShowPart starts it and ClearViews stops it through Stop.
    /// </summary>
    private readonly Timer accessTimer = new Timer { Interval = 500 };
    private readonly Label notice;
    private readonly ListView variants;
    private readonly TextBox evidence;
    private readonly TextBox research;
    private readonly ComboBox sourceLinks;
    private readonly Button inspectPart;
    private readonly Button openSource;
    private readonly TabControl detailTabs;
    /// <summary>
    /// A single delegate instance is kept so that Stop can unsubscribe the same reference that
    /// Listen subscribed.
    /// </summary>
    private EventHandler accessChanged;
    private bool listening;
    private bool released;
    private bool rendering;
    /// <summary>
    /// Holds StockAllowed as it was when the details were last built; RefreshAccess compares
    /// against it to rebuild only when stock permission changes.
    /// </summary>
    private bool lastStockAllowed;
    /// <summary>
    /// The last Related result; null means nothing is shown, which ApplyLanguage, RefreshAccess and
    /// PartLabel test.
    /// </summary>
    private PartVariantResult current;

    public RelatedVariantsView(Func<PartVariantCatalog> factory, Action<string, string> openPart,
        Func<string, string, string> stockText) {
        PartVariantsText.Init();
        this.factory = factory;
        this.openPart = openPart;
        this.stockText = stockText;
        Name = "relatedVariants";
        Font = new Font("Tahoma", 8.5f);
        BackColor = Color.White;
        ForeColor = Color.FromArgb(28, 28, 28);
        Padding = new Padding(4);
        Dock = DockStyle.Fill;

        notice = new Label { Name = "variantNotice", Dock = DockStyle.Top, Height = 46, UseMnemonic = false,
            Padding = new Padding(5, 3, 5, 2), BackColor = Color.FromArgb(32, 32, 32),
            ForeColor = Color.FromArgb(235, 198, 104) };
        variants = new ListView { Name = "variants", Dock = DockStyle.Top, Height = 112, View = View.Details,
            FullRowSelect = true, HideSelection = false, MultiSelect = false, ShowItemToolTips = true };
        // Three columns, matching the three texts each row carries: number, configuration, and
        // relationship with state.
        for (int c = 0; c < 3; c++) variants.Columns.Add("");
        variants.Resize += delegate { SizeColumns(); };
        evidence = Box("variantEvidence");
        research = Box("variantResearch");
        detailTabs = new TabControl { Name = "variantDetailTabs", Dock = DockStyle.Fill };
        foreach (var text in new[] { evidence, research }) {
            var page = new TabPage { BackColor = Color.White, Padding = new Padding(3) };
            page.Controls.Add(text);
            detailTabs.TabPages.Add(page);
        }
        inspectPart = Button("inspectVariant");
        openSource = Button("openVariantSource");
        sourceLinks = new ComboBox { Name = "variantSourceLinks", Dock = DockStyle.Fill,
            DropDownStyle = ComboBoxStyle.DropDownList, Margin = new Padding(2, 3, 2, 0) };
        var actions = new TableLayoutPanel { Name = "variantActions", Dock = DockStyle.Bottom, Height = 32,
            ColumnCount = 3, RowCount = 1 };
        actions.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        actions.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        actions.Controls.Add(inspectPart, 0, 0); actions.Controls.Add(sourceLinks, 1, 0);
        actions.Controls.Add(openSource, 2, 0);
        // Docked controls added later are laid out first, so notice takes the top edge, variants
        // sit below it, actions take the bottom and detailTabs fills what is left.
        Controls.Add(detailTabs); Controls.Add(actions); Controls.Add(variants); Controls.Add(notice);
        // List height is 35% of the client height, clamped to 42..112; for example 200 gives 70,
        // 400 gives 140 and is cut to 112, and 100 gives 35 and is raised to 42.
        Resize += delegate { variants.Height = Math.Max(42, Math.Min(112, ClientSize.Height * 35 / 100)); };
        variants.SelectedIndexChanged += delegate { if (!rendering) ShowSelected(); };
        // Access is rechecked before the callback, so a revoked grant clears the view instead of
        // opening the part.
        inspectPart.Click += delegate { if (!CheckAccess()) return; var m = Selected; if (m != null && openPart != null) openPart(m.Part.Brand, m.Part.Number); };
        sourceLinks.SelectedIndexChanged += delegate { openSource.Enabled = Allowed && sourceLinks.SelectedItem != null; };
        // The URL is checked again with SafeUrl before it goes to the shell; a failed launch only
        // changes the notice text.
        openSource.Click += delegate { if (!CheckAccess()) return; var choice = sourceLinks.SelectedItem as SourceChoice;
            if (choice == null || !SafeUrl(choice.Url)) return;
            try { Process.Start(new ProcessStartInfo { FileName = choice.Url, UseShellExecute = true }); }
            catch { notice.Text = L.T("up.openFailed"); } };
        // Change events may arrive off the UI thread, so the refresh is marshalled with
        // BeginInvoke once a handle exists; InvalidOperationException is ignored there. After
        // disposal or release the handler does nothing.
        accessChanged = delegate {
            if (IsDisposed || released) return;
            if (IsHandleCreated && InvokeRequired) {
                try { BeginInvoke(new Action(RefreshAccess)); } catch (InvalidOperationException) { }
            } else RefreshAccess();
        };
        accessTimer.Tick += delegate { RefreshAccess(); };
        ApplyLanguage();
        ClearViews();
    }

    private static TextBox Box(string name) {
        return new TextBox { Name = name, Dock = DockStyle.Fill, Multiline = true, ReadOnly = true,
            WordWrap = true, ScrollBars = ScrollBars.Vertical, BackColor = Color.White, BorderStyle = BorderStyle.FixedSingle };
    }

    private static Button Button(string name) {
        return new Button { Name = name, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            MinimumSize = new Size(0, 26), FlatStyle = FlatStyle.System, UseMnemonic = false,
            Margin = new Padding(2, 1, 2, 0) };
    }

    /// <summary>
    /// Both the plan grant and the employee grant are required; either one missing denies
    /// everything.
    /// </summary>
    private bool Allowed { get { return PlanAccess.Has("parts") && EmployeeAccess.Has("data.read"); } }
    /// <summary>
    /// Stock needs all of Allowed plus both stock grants.
    /// </summary>
    private bool StockAllowed { get { return Allowed && PlanAccess.Has("stock") && EmployeeAccess.Has("stock.read"); } }
    /// <summary>
    /// Null unless exactly one row is selected.
    /// </summary>
    private PartVariantMatch Selected { get { return variants.SelectedItems.Count == 1 ?
        variants.SelectedItems[0].Tag as PartVariantMatch : null; } }

    /// <summary>
    /// Idempotent through the listening flag, and refuses to subscribe once the control has been
    /// released.
    /// </summary>
    private void Listen() {
        if (listening || released) return;
        PlanAccess.Changed += accessChanged; EmployeeAccess.Changed += accessChanged; listening = true;
    }
    /// <summary>
    /// Safe to call repeatedly; it also stops the timer, so neither polling nor events run after
    /// ClearViews.
    /// </summary>
    private void Stop() { accessTimer.Stop(); if (listening) { PlanAccess.Changed -= accessChanged; EmployeeAccess.Changed -= accessChanged; listening = false; } }
    /// <summary>
    /// On denial it clears the views, which also stops listening, then shows the denied text and
    /// disables the control; only ShowPart sets Enabled back to true.
    /// </summary>
    private bool CheckAccess() {
        if (Allowed) return true;
        ClearViews(); notice.Text = L.T("up.denied"); Enabled = false; return false; }
    /// <summary>
    /// Details are rebuilt only when stock permission differs from what the last build used.
    /// </summary>
    private void RefreshAccess() {
        if (!CheckAccess()) return;
        if (current != null && lastStockAllowed != StockAllowed) ShowSelected(); }
    /// <summary>
    /// Resets every view and button and drops current, so later refreshes skip ShowSelected until a
    /// new part is shown.
    /// </summary>
    public void ClearViews() {
        Stop(); current = null; variants.Items.Clear(); evidence.Clear(); research.Clear();
        sourceLinks.Items.Clear(); inspectPart.Enabled = false; openSource.Enabled = false;
        notice.Text = L.T("pv.select");
    }
    /// <summary>
    /// Access is checked before loading and again after the factory call, so a change during that
    /// call is caught. UnauthorizedAccessException disables the control; any other exception shows
    /// the unavailable text and leaves it enabled.
    /// </summary>
    public void ShowPart(string brand, string number, EngineIdentity context) {
        ClearViews(); if (!CheckAccess()) return;
        Enabled = true; Listen(); accessTimer.Start();
        try {
            var catalog = factory == null ? null : factory();
            if (!CheckAccess()) return;
            current = catalog == null ? null : catalog.Related(brand, number, context);
            Render();
        } catch (UnauthorizedAccessException) { ClearViews(); notice.Text = L.T("up.denied"); Enabled = false; }
        catch { ClearViews(); notice.Text = L.T("up.unavailable"); }
    }

    /// <summary>
    /// For key "documented" it looks up "pv.documented"; if the lookup returns "pv.documented"
    /// unchanged, the raw "documented" is shown.
    /// </summary>
    private static string Local(string key) { var text = L.T("pv." + key); return text == "pv." + key ? key : text; }
    private static string Known(string value) { return string.IsNullOrEmpty(value) ? L.T("pv.unknown") : value; }
    private static string AttributeValue(PartVariantAttribute attribute) { return Local(attribute.Value) +
        (string.IsNullOrEmpty(attribute.Unit) ? "" : " " + attribute.Unit); }
    /// <summary>
    /// Splits on ';', trims and localizes each piece: "a; b" becomes Local("a") + "; " +
    /// Local("b").
    /// </summary>
    private static string DifferenceValue(string value) { return string.IsNullOrEmpty(value) ? L.T("pv.unknown") :
        string.Join("; ", Array.ConvertAll(value.Split(';'), v => Local(v.Trim()))); }
    /// <summary>
    /// Each attribute is formatted as "key: value unit" and joined with " · "; Distinct runs after
    /// formatting, so identical formatted entries appear once.
    /// </summary>
    private static string Configuration(PartVariantRecord part) { return part.Attributes.Count == 0 ? L.T("pv.unknown") :
        string.Join(" · ", part.Attributes.Select(a => Local(a.Key) + ": " + AttributeValue(a)).Distinct().ToArray()); }
    private static bool Conflicting(PartVariantRecord part) { return PartVariantRules.HasAttributeConflict(part); }
    /// <summary>
    /// Conflict takes precedence. "Documented" needs at least one part evidence item, every one
    /// non-null with status "documented", and every attribute evidence documented too; an empty
    /// attribute list passes that test. Anything else is a candidate, and a "mixed" component
    /// prefixes the state.
    /// </summary>
    private static string EvidenceState(PartVariantRecord part) {
        var state = Conflicting(part) ? L.T("pv.conflicting") :
            part.Evidence.Count > 0 && part.Evidence.All(e => e != null && e.Status == "documented") &&
            part.Attributes.All(a => a.Evidence != null && a.Evidence.Status == "documented") ?
            L.T("pv.documented") : L.T("pv.candidate");
        return part.Component == "mixed" ? L.T("pv.mixed") + " · " + state : state;
    }
    private static string Component(string value) { return string.IsNullOrEmpty(value) ? L.T("pv.unknown") : Local(value); }

    private void Render() {
        // The selected part Id is captured before the list is cleared so the same row can be
        // reselected afterwards.
        var selectedId = Selected == null ? null : Selected.Part.Id;
        rendering = true;
        try {
            variants.Items.Clear(); evidence.Clear(); sourceLinks.Items.Clear();
            if (current != null) foreach (var match in current.Matches) {
                var r = match.Part;
                var item = new ListViewItem(r.Brand + " " + r.Number);
                item.SubItems.Add(Configuration(r));
                item.SubItems.Add(Local(match.Relationship) + " · " + EvidenceState(r) + " · " + Local(match.ScopeStatus));
                item.Tag = match;
                // The tooltip reuses the third column text from SubItems[2].
                item.ToolTipText = r.Brand + " " + r.Number + "\r\n" + Configuration(r) + "\r\n" + item.SubItems[2].Text;
                variants.Items.Add(item);
            }
            // The outside-scope warning wins. Otherwise one or zero rows give the empty text, and
            // two or more give the general notice.
            notice.Text = current != null && current.Warnings.Contains("variant_outside_scope")
                ? L.T("pv.outside_scope") : variants.Items.Count <= 1 ? L.T("pv.empty") : L.T("pv.notice");
            // Any warning other than these five names appends a second line to the notice.
            if (current != null && current.Warnings.Any(w => w != "variant_fitment_unconfirmed" &&
                w != "variant_selected_absent" && w != "variant_outside_scope" &&
                w != "Conflicting explicit component assertions retained." &&
                w != "Pump assembly tag contradicted by an explicit component name.")) notice.Text += "\r\n" + L.T("pv.sourceIssues");
            ResearchText();
            if (variants.Items.Count > 0) {
                // The cast is sound because every row's Tag was set to its match above; if no row
                // keeps the old Id, the first row is selected.
                var matching = variants.Items.Cast<ListViewItem>().FirstOrDefault(r => ((PartVariantMatch)r.Tag).Part.Id == selectedId);
                (matching ?? variants.Items[0]).Selected = true;
            }
        } finally { rendering = false; }
        // Selection events during Render were suppressed by the rendering flag, so details are
        // built once here.
        ShowSelected(); SizeColumns();
    }

    private void SizeColumns() {
        // Width excludes the scroll bar and 5 px. For 300 the columns get 90, 120 and 90; the last
        // takes the remainder so integer rounding leaves no gap.
        int width = variants.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 5;
        if (width < 90) return;
        variants.Columns[0].Width = width * 30 / 100;
        variants.Columns[1].Width = width * 40 / 100;
        variants.Columns[2].Width = width - variants.Columns[0].Width - variants.Columns[1].Width;
    }

    /// <summary>
    /// Empty or null values add no line at all.
    /// </summary>
    private static void Line(StringBuilder text, string label, string value) {
        if (!string.IsNullOrEmpty(value)) text.AppendLine(label + ": " + value);
    }

    /// <summary>
    /// A null evidence entry prints the no-evidence line instead of its fields.
    /// </summary>
    private static void Source(StringBuilder text, PartVariantEvidence item) {
        if (item == null) { text.AppendLine(L.T("up.noEvidence")); return; }
        Line(text, L.T("up.source"), Known(item.Title) + " [" + item.SourceId + "]");
        Line(text, L.T("up.publisher"), item.Publisher);
        Line(text, L.T("up.page"), item.Page);
        Line(text, L.T("pv.file"), item.File);
        Line(text, L.T("pv.component"), Component(item.Component));
        Line(text, L.T("up.field.brand"), item.EngineBrand);
        Line(text, L.T("up.field.model"), item.EngineModels);
        Line(text, L.T("up.state"), Local(item.Status));
        Line(text, L.T("pv.rights"), Local(item.Rights));
        Line(text, L.T("pv.rights"), item.RightsEvidence);
        Line(text, L.T("pv.verified"), item.Verified);
        Line(text, L.T("up.source"), item.Url);
        Line(text, L.T("up.note"), item.Snippet);
    }

    /// <summary>
    /// Details and buttons are reset first, so a denied state or no selection leaves them empty and
    /// disabled.
    /// </summary>
    private void ShowSelected() {
        evidence.Clear(); sourceLinks.Items.Clear(); inspectPart.Enabled = false; openSource.Enabled = false;
        if (!Allowed) return;
        var match = Selected; if (match == null) return;
        var r = match.Part;
        var text = new StringBuilder();
        text.AppendLine(r.Brand + " " + r.Number + " · " + r.Name);
        text.AppendLine(Local(match.Relationship)); text.AppendLine(EvidenceState(r)); text.AppendLine(Local(match.ScopeStatus));
        text.AppendLine(L.T("pv.notice"));
        Line(text, L.T("up.field.brand"), r.EngineBrand);
        Line(text, L.T("up.field.model"), r.EngineModels);
        Line(text, L.T("pv.component"), Component(r.Component));
        // Every evidence item shown is collected here, nulls included; FillLinks filters and
        // deduplicates them.
        text.AppendLine(); var links = new List<PartVariantEvidence>();
        text.AppendLine(L.T("pv.configuration"));
        if (r.Attributes.Count == 0) text.AppendLine(L.T("pv.unknown"));
        foreach (var attribute in r.Attributes) {
            text.AppendLine(Local(attribute.Key) + ": " + AttributeValue(attribute));
            Line(text, L.T("pv.component"), Component(attribute.Component));
            Line(text, L.T("up.field.brand"), attribute.EngineBrand);
            Line(text, L.T("up.field.model"), attribute.EngineModels);
            Source(text, attribute.Evidence);
            links.Add(attribute.Evidence);
            text.AppendLine();
        }
        if (match.Differences.Count > 0) text.AppendLine(L.T("pv.differences"));
        foreach (var d in match.Differences) {
            text.AppendLine(Local(d.Key) + ": " + L.T("pv.selectedValue") + " " + DifferenceValue(d.SelectedValue) + " → " + L.T("pv.relatedValue") + " " + DifferenceValue(d.RelatedValue) + " " + d.Unit + " · " + Local(d.Status));
            foreach (var item in d.Evidence) { Source(text, item); links.Add(item); }
        }
        foreach (var relation in match.Relations) {
            text.AppendLine(PartLabel(relation.FromId) + " → " + Local(relation.Kind) + " → " + PartLabel(relation.ToId));
            Source(text, relation.Evidence); links.Add(relation.Evidence);
        }
        foreach (var item in r.Evidence) { Source(text, item); links.Add(item); text.AppendLine(); }
        // Starts as denied. A callback that throws UnauthorizedAccessException keeps it denied;
        // any other exception or a null result shows unknown.
        string stock = L.T("pv.stockDenied");
        if (StockAllowed && stockText != null) {
            try { stock = stockText(r.Brand, r.Number) ?? L.T("pv.unknown"); } catch (UnauthorizedAccessException) { stock = L.T("pv.stockDenied"); } catch { stock = L.T("pv.unknown"); }
        }
        Line(text, L.T("pv.stock"), stock);
        // Access is checked once more after the stock callback, before anything is displayed;
        // lastStockAllowed records the permission this build used.
        if (!CheckAccess()) return; lastStockAllowed = StockAllowed;
        evidence.Text = text.ToString(); FillLinks(links);
        inspectPart.Enabled = openPart != null && Allowed;
    }
    private string PartLabel(string id) {
        // Falls back to the raw id when no listed match has that part Id.
        var match = current == null ? null : current.Matches.FirstOrDefault(m => m.Part.Id == id);
        return match == null ? id : match.Part.Brand + " " + match.Part.Number;
    }

    private void FillLinks(IEnumerable<PartVariantEvidence> links) {
        // URLs are deduplicated ordinally and the first item's label is kept. Selecting index 0
        // fires SelectedIndexChanged, which enables openSource.
        var urls = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in links) if (item != null && SafeUrl(item.Url) && urls.Add(item.Url)) {
            sourceLinks.Items.Add(new SourceChoice { Url = item.Url,
                Label = Known(item.Title) + (string.IsNullOrEmpty(item.Page) ? "" : " · " + item.Page) });
        }
        if (sourceLinks.Items.Count > 0) sourceLinks.SelectedIndex = 0;
    }

    /// <summary>
    /// Accepts only non-empty absolute http or https URLs of at most 4096 characters, with no
    /// control characters and no user info.
    /// </summary>
    private static bool SafeUrl(string value) {
        Uri u;
        return !string.IsNullOrEmpty(value) && value.Length <= 4096 && !value.Any(char.IsControl) &&
            Uri.TryCreate(value, UriKind.Absolute, out u) && (u.Scheme == Uri.UriSchemeHttp ||
            u.Scheme == Uri.UriSchemeHttps) && string.IsNullOrEmpty(u.UserInfo);
    }
    /// <summary>
    /// The no-research line is written when there is no result or its list is empty; each status is
    /// localized under the "research." prefix.
    /// </summary>
    private void ResearchText() {
        var text = new StringBuilder();
        if (current == null || current.Research.Count == 0) text.AppendLine(L.T("pv.noResearch"));
        if (current != null) foreach (var item in current.Research) {
            text.AppendLine(); text.AppendLine(item.Brand + " " + item.Number);
            Line(text, L.T("up.field.brand"), item.EngineBrand);
            Line(text, L.T("up.field.model"), item.EngineModels);
            Line(text, L.T("pv.question"), item.Question);
            Line(text, L.T("up.state"), Local("research." + item.Status));
            Line(text, L.T("pv.outcome"), Known(item.Result));
            Line(text, L.T("up.source"), item.SourceUrl);
            Line(text, L.T("pv.verified"), item.Verified);
        }
        research.Text = text.ToString();
    }

    /// <summary>
    /// With a result present it re-renders so row texts follow the new language; otherwise it only
    /// resets the notice to select or denied.
    /// </summary>
    public void ApplyLanguage() {
        PartVariantsText.Init();
        variants.Columns[0].Text = L.T("up.number"); variants.Columns[1].Text = L.T("pv.configuration");
        variants.Columns[2].Text = L.T("pv.relationship");
        detailTabs.TabPages[0].Text = L.T("pv.evidence"); detailTabs.TabPages[1].Text = L.T("pv.research");
        inspectPart.Text = L.T("pv.open"); openSource.Text = L.T("up.openSource");
        if (current != null) Render(); else notice.Text = L.T(Allowed ? "pv.select" : "up.denied");
    }
    /// <summary>
    /// released is set first so accessChanged and Listen become no-ops; ClearViews then
    /// unsubscribes and stops the timer before it is disposed.
    /// </summary>
    protected override void Dispose(bool disposing) {
        if (disposing && !released) { released = true; ClearViews(); accessTimer.Dispose(); }
        base.Dispose(disposing);
    }
}
}
