/*
 * Builds the top menu bar that sorts main tabs and nested section tabs into four workspace menus
 * plus Home, and keeps it in step with plan and employee rights. Each route pairs a main tab with
 * a leaf page, and CanNavigateWorkspace decides for every route whether it is shown, whether tab
 * selection is allowed and whether cycling may reach it. RefreshWorkspaceNavigation rewrites texts
 * and availability and moves selection off denied pages, and MarkSelectedWorkspace then checks the
 * current route and sets the title. Both return early until BuildWorkspaceNavigation has created
 * the bar and Home item.
 */
using System;
using System.Linq;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Windows.Forms;

namespace ValroLor {
public partial class MainForm : Form {

  private MenuStrip BuildWorkspaceNavigation() {
    workspaceBar = new MenuStrip();
    workspaceBar.Name = "workspaceNavigation";
    workspaceBar.Dock = DockStyle.Top;
    workspaceBar.GripStyle = ToolStripGripStyle.Hidden;
    workspaceBar.TabStop = true;

    workspaceHome = new ToolStripMenuItem();
    workspaceHome.Name = "workspaceHome";
    workspaceHome.Click += (sender, args) => { mainTabs.SelectedTab = dashboardPage; };
    workspaceBar.Items.Add(workspaceHome);

    // Four empty group menus are created here; the group indexes 0 to 3 used below and the four
    // labels set in RefreshWorkspaceNavigation match them by position.
    for (int group = 0; group < 4; group++) {
      ToolStripMenuItem item = new ToolStripMenuItem();
      workspaceGroups.Add(item);
      workspaceBar.Items.Add(item);
    }
    workspaceTitle = new ToolStripLabel();
    workspaceTitle.Name = "workspaceTitle";
    workspaceTitle.Alignment = ToolStripItemAlignment.Right;
    workspaceBar.Items.Add(workspaceTitle);

    // Registration order sets the order of each menu and the order of CycleWorkspaceRoute, because
    // FindAll keeps list order.
    AddWorkspaceRoute(0, pgSales);
    AddWorkspaceRoute(0, pgClients);
    AddWorkspaceRoute(0, pgInv);
    AddWorkspaceRoute(0, pgRep);
    AddWorkspaceRoute(0, pgSupplierDesk, sdSupplyingPage);

    AddWorkspaceRoute(1, pgPurchasing);
    AddWorkspaceRoute(1, pgSupplierDesk, sdBuyingPage);

    AddWorkspaceRoute(2, pgLanded);
    AddWorkspaceRoute(2, pgTransit);
    AddWorkspaceRoute(2, pgCurrency);

    AddWorkspaceRoute(3, pgFinder);
    AddWorkspaceRoute(3, pgFairs, fairExhibitorsPage);
    AddWorkspaceRoute(3, pgFairs, fairHotelsPage);
    AddWorkspaceRoute(3, pgOpportunities);

    // Section tab controls veto any leaf the user may not open, so clicking a denied header does
    // nothing.
    foreach (var child in new WorkspaceSectionTabs[] {
      (WorkspaceSectionTabs)sdBuyingPage.Parent,
      (WorkspaceSectionTabs)fairWorkspaceTabs
    }) {
      child.Selecting += (sender, e) => {
        if (!CanNavigateWorkspace(e.TabPage)) {
          e.Cancel = true;
        }
      };
      child.SelectedIndexChanged += (sender, args) => MarkSelectedWorkspace();
    }
    // Home is always selectable; any other main tab needs at least one route on it with a
    // permitted leaf, e.g. pgSupplierDesk stays reachable if either its supplying or its buying
    // leaf is allowed.
    mainTabs.Selecting += (sender, e) => {
      if (!ReferenceEquals(e.TabPage, dashboardPage) && !workspaceRoutes.Exists(r => ReferenceEquals(r.Main, e.TabPage) && CanNavigateWorkspace(r.Leaf))) {
        e.Cancel = true;
      }
    };
    mainTabs.SelectedIndexChanged += (sender, args) => MarkSelectedWorkspace();
    ((GroupedWorkspaceTabs)mainTabs).CycleWorkspace = CycleWorkspaceRoute;
    // Sets texts and availability before the bar is handed back, so it is never shown with blank
    // items.
    RefreshWorkspaceNavigation();
    return workspaceBar;
  }

  private void AddWorkspaceRoute(int group, TabPage main, TabPage leaf = null) {
    WorkspaceRoute route = new WorkspaceRoute();
    route.Main = main;
    // A single-page route stores its main tab as its leaf, and other methods use that reference
    // equality to tell single routes from nested ones.
    route.Leaf = leaf ?? main;
    route.Item = new ToolStripMenuItem();
    route.Item.Click += (sender, args) => OpenWorkspaceRoute(route);
    workspaceRoutes.Add(route);
    workspaceGroups[group].DropDownItems.Add(route.Item);
  }

  /// <summary>
  /// A leaf missing from either map is denied. Hotels use their own plan check, and the reports
  /// page swaps the employee action check for any one of four analytics rights, though it still
  /// needs an entry in both maps.
  /// </summary>
  private bool CanNavigateWorkspace(TabPage leaf) {
    string feature, action;
    if (!planPageFeatures.TryGetValue(leaf, out feature) || !employeeActions.TryGetValue(leaf, out action)) {
      return false;
    }
    if (!(feature == "hotels" ? FairHotels.HasPlanAccess : PlanAccess.Has(feature))) {
      return false;
    }
    if (ReferenceEquals(leaf, pgRep)) {
      BusinessAnalyticsAccess analytics = BusinessAnalyticsPermissions();
      return analytics.Sales || analytics.Stock || analytics.Customers || analytics.Audit;
    }
    return EmployeeAccess.Has(action);
  }

  // Route execution remains subordinate to the planned module and assigned
  // authority; a surface-local action cannot bypass either decision.
  private void OpenWorkspaceRoute(WorkspaceRoute route) {
    // Rights are checked again at click time rather than trusting the item's state.
    if (!CanNavigateWorkspace(route.Leaf)) {
      return;
    }
    // The leaf is picked in its parent first, so when the main tab changes the section already
    // shows the right leaf; the parent must be a TabControl.
    if (!ReferenceEquals(route.Main, route.Leaf)) {
      ((TabControl)route.Leaf.Parent).SelectedTab = route.Leaf;
    }
    mainTabs.SelectedTab = route.Main;
  }

  // The global command cycles every authorized workspace, including the Home
  // page that owns the navigation.  This keeps rights-clipped movement total
  // while the menu remains the ready module index.
  private bool CycleWorkspaceRoute(bool backward) {
    // Home is slot 0 and visible routes fill slots 1 and up. With 3 visible routes there are 4
    // slots; on Home FindIndex gives -1, so current is 0, forward gives 1 (first route) and
    // backward gives (0+3)%4 = 3 (last route); from the last route forward wraps to 0, Home.
    List<WorkspaceRoute> visible = workspaceRoutes.FindAll(r => CanNavigateWorkspace(r.Leaf));
    int slots = visible.Count + 1;
    int current = visible.FindIndex(r => r.Selected(mainTabs)) + 1;
    int index = (current + (backward ? slots - 1 : 1)) % slots;
    if (index == 0) {
      mainTabs.SelectedTab = dashboardPage;
    } else {
      OpenWorkspaceRoute(visible[index - 1]);
    }
    return true;
  }

  private void RefreshWorkspaceNavigation() {
    if (workspaceBar == null || refreshingWorkspaceNavigation) {
      return;
    }
    // The flag makes a nested call return at once and makes MarkSelectedWorkspace skip the
    // selection events raised while items and tabs change.
    refreshingWorkspaceNavigation = true;
    try {
      workspaceBar.AccessibleName = PlanText("Workspaces", "Espaces de travail", "Áreas de trabajo", "Arbeitsbereiche", "工作区");
      workspaceHome.Text = dashboardPage.Text;
      string[] labels = {
        PlanText("Sell", "Vendre", "Vender", "Verkaufen", "销售"),
        PlanText("Buy", "Acheter", "Comprar", "Einkaufen", "采购"),
        PlanText("Import", "Importer", "Importar", "Importieren", "进口"),
        PlanText("Research", "Rechercher", "Investigar", "Recherche", "研究")
      };
      for (int group = 0; group < labels.Length; group++) {
        workspaceGroups[group].Text = labels[group];
      }
      foreach (WorkspaceRoute route in workspaceRoutes) {
        string text = ReferenceEquals(route.Main, route.Leaf) ? route.Main.Text : route.Main.Text + " · " + route.Leaf.Text;
        // A single '&' would be read as a mnemonic prefix, so it is doubled to show literally.
        route.Item.Text = text.Replace("&", "&&");
        route.Item.Available = CanNavigateWorkspace(route.Leaf);
      }
      foreach (ToolStripMenuItem group in workspaceGroups) {
        group.Available = group.DropDownItems.Count > 0 && group.HasDropDownItems;
      }
      foreach (WorkspaceSectionTabs child in new WorkspaceSectionTabs[] {
        (WorkspaceSectionTabs)sdBuyingPage.Parent,
        (WorkspaceSectionTabs)fairWorkspaceTabs
      }) {
        TabPage first = null;
        int visibleCount = 0;
        foreach (TabPage leaf in child.TabPages) {
          if (CanNavigateWorkspace(leaf)) {
            if (first == null) {
              first = leaf;
            }
            visibleCount++;
          }
        }
        // Section headers are shown only when more than one leaf is permitted; if no leaf is
        // permitted the selection is left alone.
        child.ShowHeaders = visibleCount > 1;
        if (first != null && (child.SelectedTab == null || !CanNavigateWorkspace(child.SelectedTab))) {
          child.SelectedTab = first;
        }
      }
      // Falls back to Home when the open main tab has no available route; the Selecting handler
      // always allows Home.
      if (!ReferenceEquals(mainTabs.SelectedTab, dashboardPage) && !workspaceRoutes.Exists(r => r.Item.Available && r.Selected(mainTabs))) {
        mainTabs.SelectedTab = dashboardPage;
      }
    } finally {
      refreshingWorkspaceNavigation = false;
    }
    // Called after the flag is cleared, because the selection changes above were ignored by
    // MarkSelectedWorkspace while it was set.
    MarkSelectedWorkspace();
  }

  /// <summary>
  /// Any earlier panel is disposed and its button map cleared first, so rebuilding never adds a
  /// module key twice.
  /// </summary>
  private void ShowWorkspaceTourChoices(bool show) {
    if (workspaceTourChoices != null) {
      workspaceTourChoices.Dispose();
      workspaceTourChoices = null;
      workspaceTourButtons.Clear();
    }
    // The bar and the tour panel take turns; the bar is hidden only while choices are shown.
    workspaceBar.Visible = !show;
    if (!show) {
      return;
    }
    workspaceTourChoices = new FlowLayoutPanel();
    workspaceTourChoices.Name = "workspaceTourChoices";
    workspaceTourChoices.Dock = DockStyle.Top;
    workspaceTourChoices.AutoSize = true;
    workspaceTourChoices.AutoSizeMode = AutoSizeMode.GrowAndShrink;
    workspaceTourChoices.WrapContents = true;
    workspaceTourChoices.Font = workspaceBar.Font;
    foreach (TabPage module in mainTabs.TabPages) {
      if (!TourModuleAllowed(module)) {
        continue;
      }
      Button choice = new Button();
      choice.AutoSize = true;
      choice.Text = module.Text;
      choice.UseMnemonic = false;
      choice.TabStop = false;
      workspaceTourButtons.Add(module, choice);
      workspaceTourChoices.Controls.Add(choice);
    }
    Controls.Add(workspaceTourChoices);
    // The panel takes the bar's index in Controls, which fixes where it stacks among the
    // top-docked controls.
    Controls.SetChildIndex(workspaceTourChoices, Controls.GetChildIndex(workspaceBar));
    PerformLayout();
  }

  /// <summary>
  /// Group checks are reset first so that only the group that owns the selected route stays
  /// checked.
  /// </summary>
  private void MarkSelectedWorkspace() {
    if (workspaceHome == null || refreshingWorkspaceNavigation) {
      return;
    }
    workspaceHome.Checked = ReferenceEquals(mainTabs.SelectedTab, dashboardPage);
    // On Home or with no selection the title is empty; otherwise it starts as the tab text and is
    // replaced below by the matching route's leaf text.
    workspaceTitle.Text = workspaceHome.Checked ? "" : mainTabs.SelectedTab == null
      ? "" : mainTabs.SelectedTab.Text;
    foreach (ToolStripMenuItem group in workspaceGroups) {
      group.Checked = false;
    }
    foreach (WorkspaceRoute route in workspaceRoutes) {
      route.Item.Checked = route.Selected(mainTabs);
      if (route.Item.Checked) {
        ((ToolStripMenuItem)route.Item.OwnerItem).Checked = true;
        workspaceTitle.Text = route.Leaf.Text.Replace("&", "&&");
      }
    }
  }

  sealed class FinderSourceChoice {
    internal string Label;
    internal string Url;
    /// <summary>
    /// Returns Label so list controls show it as the item text.
    /// </summary>
    public override string ToString() { return Label; }
  }
  sealed class CatalogueBatchRow {
    internal int SourceLine;
    internal string No, Raw, Asked;
    internal CatalogPart Part;
    internal bool Ambiguous;
    internal OtherBrandHit Other;
  }
  sealed class EmployeeRoleOption {
    internal readonly string Value;
    private readonly string label;
    internal EmployeeRoleOption(string value, string caption) { Value = value; label = caption; }
    public override string ToString() { return label; }
  }

  /// <summary>
  /// Lays out a choice control and an optional captioned picker, side by side when they fit and
  /// stacked when they do not, and sets its own height to fit.
  /// </summary>
  private sealed class HotelChoiceBar : Panel {
    internal Control Choice;
    internal Control Picker;
    internal Control Caption;
    internal ComboBox List;
    bool showPicker = true;

    /// <summary>
    /// Picker must be assigned before this setter runs; it then hides or shows Picker and lays out
    /// again.
    /// </summary>
    internal bool ShowPicker {
      get { return showPicker; }
      set {
        showPicker = value;
        Picker.Visible = value;
        PerformLayout();
      }
    }

    /// <summary>
    /// Gap and list width come from Font.Height, so a font change needs a new layout.
    /// </summary>
    protected override void OnFontChanged(EventArgs e) {
      base.OnFontChanged(e);
      PerformLayout();
    }

    protected override void OnLayout(LayoutEventArgs e) {
      base.OnLayout(e);
      // Layout does nothing until all four controls are assigned.
      if (Choice == null || Picker == null || Caption == null || List == null) {
        return;
      }
      // Width never drops below ReadableFairDetails, even when the client area is narrower.
      int left = Padding.Left, top = Padding.Top, width = Math.Max(
        ReadableFairDetails, ClientSize.Width - Padding.Horizontal);
      int gap = Math.Max(8, Font.Height);
      Size choice = Choice.GetPreferredSize(new Size(width, 0));
      choice.Width = Math.Min(choice.Width, width);
      int bottom;
      if (!showPicker) {
        Choice.SetBounds(left, top, choice.Width, choice.Height);
        bottom = Choice.Bottom;
      } else {
        Size caption = Caption.GetPreferredSize(Size.Empty);
        int pickerHeight = Math.Max(List.Height, List.PreferredHeight);
        int row = Math.Max(choice.Height, Math.Max(caption.Height, pickerHeight));
        // The list gets at least 240 pixels or 16 font heights, e.g. 288 for an 18-pixel font.
        int listWidth = Math.Max(240, Font.Height * 16);
        int captionGap = gap / 2;
        // Example: width 800, choice 300, gap 18, caption 60, captionGap 9, list 288 gives 675,
        // which fits, so the picker sits beside the choice with width 800 - 318 = 482.
        bool side = choice.Width + gap + caption.Width + captionGap
          + listWidth <= width;
        Choice.SetBounds(left, top + (side ? (row - choice.Height) / 2 : 0),
          choice.Width, choice.Height);
        int pickerLeft = side ? Choice.Right + gap : left;
        int pickerTop = side ? top : Choice.Bottom + 2;
        int pickerWidth = left + width - pickerLeft;
        // Caption and list share one row when 60 + 9 + 288 = 357 fits in 482; otherwise the
        // caption is stacked above the list. Both are placed from x 0, Picker's own origin.
        if (caption.Width + captionGap + listWidth <= pickerWidth) {
          Picker.SetBounds(pickerLeft, pickerTop, pickerWidth, row);
          Caption.SetBounds(0, (row - caption.Height) / 2,
            caption.Width, caption.Height);
          List.SetBounds(caption.Width + captionGap,
            (row - pickerHeight) / 2, pickerWidth - caption.Width - captionGap,
            pickerHeight);
        } else {
          Picker.SetBounds(pickerLeft, pickerTop, pickerWidth,
            caption.Height + 3 + pickerHeight);
          Caption.SetBounds(0, 0, pickerWidth, caption.Height);
          List.SetBounds(0, caption.Height + 3, pickerWidth, pickerHeight);
        }
        bottom = Math.Max(Choice.Bottom, Picker.Bottom);
      }
      // Height is set only when it changes, since a resize raises layout again.
      int desired = bottom + Padding.Bottom;
      if (Height != desired) {
        Height = desired;
      }
    }
  }
}
}
