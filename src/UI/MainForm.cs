/*
 * Builds the application's main window: a fixed-width sidebar with navigation buttons and a File
 * Shield toggle, and a content panel that hosts one page per navigation key. Pages and nav buttons
 * are stored in dictionaries under the same string keys, and NavigateTo uses those keys to show
 * one page and highlight its button. Nav clicks go to app.Navigate rather than switching pages
 * directly. Protection state flows both ways: the toggle calls app.SetProtection, and
 * EventHub.ProtectionChanged triggers RefreshProtectionUi, which reads app.Realtime.IsRunning.
 * Shutdown detaches the event handler and shuts down each page.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
namespace AspisGuard.UI
{
  public class MainForm : Form
  {
    private readonly AppContext app;
    private Panel content;
    /// <summary>
    /// Keyed by the same strings as pages, so SetActiveNav can highlight the button that matches
    /// the current page.
    /// </summary>
    private readonly Dictionary<string, NavButton> navButtons = new Dictionary<string, NavButton>();
    private readonly Dictionary<string, PageBase> pages = new Dictionary<string, PageBase>();
    private ToggleSwitch protectionToggle;
    private Label protectionStatus;
    /// <summary>
    /// Set only while RefreshProtectionUi pushes the real state into the toggle, so the
    /// CheckedChanged handler does not call back into app.SetProtection.
    /// </summary>
    private bool syncingProtection;
    /// <summary>
    /// Null until the first NavigateTo, which is why the constructor's first navigation deactivates
    /// nothing.
    /// </summary>
    private string currentPage;
    public MainForm(AppContext app)
    {
      this.app = app;
      Text = "AspisGuard - Security & PC Care";
      BackColor = Theme.Bg;
      ForeColor = Theme.Text;
      StartPosition = FormStartPosition.CenterScreen;
      Size = new Size(1240, 820);
      MinimumSize = new Size(1120, 720);
      AutoScaleMode = AutoScaleMode.Dpi;
      Font = Theme.GetFont(9f, FontStyle.Regular);
      DoubleBuffered = true;
      try
      {
        // Any failure while extracting the executable's icon is swallowed, so the form keeps its
        // default icon.
        Icon icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        if (icon != null) Icon = icon;
      }
      catch { }
      Theme.ApplyDarkTitleBar(this);
      // Must run before BuildPages, because AddPage adds each page to the content panel that is
      // created here.
      BuildLayout();
      BuildPages();
      Core.EventHub.ProtectionChanged += OnProtectionChanged;
      // Syncs the toggle and status label with the actual realtime state instead of the "Active"
      // text set during layout.
      RefreshProtectionUi();
      NavigateTo("dashboard");
    }
    public Pages.ScanPage ScanPage { get; private set; }
    public Pages.CleanerPage CleanerPage { get; private set; }
    public Pages.SpeedPage SpeedPage { get; private set; }
    public Pages.QuarantinePage QuarantinePage { get; private set; }
    public Pages.SettingsPage SettingsPage { get; private set; }
    public Pages.DashboardPage DashboardPage { get; private set; }
    // --------------------------------------------------------------
    // Layout
    // --------------------------------------------------------------
    private void BuildLayout()
    {
      TableLayoutPanel root = new TableLayoutPanel();
      root.Dock = DockStyle.Fill;
      root.ColumnCount = 2;
      root.RowCount = 1;
      root.BackColor = Theme.Bg;
      // The sidebar gets a fixed 232 pixels, and the content column takes all the remaining width.
      root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 232f));
      root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
      SidebarPanel sidebar = new SidebarPanel();
      sidebar.Dock = DockStyle.Fill;
      TableLayoutPanel sideStack = new TableLayoutPanel();
      sideStack.Dock = DockStyle.Fill;
      sideStack.ColumnCount = 1;
      sideStack.RowCount = 3;
      sideStack.BackColor = Theme.Sidebar;
      // Three rows: a 100-pixel brand area, a nav list that fills the middle, and a 140-pixel
      // footer for the shield controls.
      sideStack.RowStyles.Add(new RowStyle(SizeType.Absolute, 100f));
      sideStack.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
      sideStack.RowStyles.Add(new RowStyle(SizeType.Absolute, 140f));
      BrandPanel brand = new BrandPanel();
      brand.Dock = DockStyle.Fill;
      sideStack.Controls.Add(brand, 0, 0);
      FlowLayoutPanel nav = new FlowLayoutPanel();
      nav.Dock = DockStyle.Fill;
      nav.FlowDirection = FlowDirection.TopDown;
      nav.WrapContents = false;
      nav.AutoScroll = false;
      nav.BackColor = Theme.Sidebar;
      nav.Padding = new Padding(14, 8, 14, 0);
      Label navHeading = Ui.Label("WORKSPACE", 7f, Theme.Muted, FontStyle.Bold);
      navHeading.AutoSize = false;
      navHeading.Size = new Size(204, 22);
      navHeading.TextAlign = ContentAlignment.MiddleLeft;
      navHeading.Margin = new Padding(2, 0, 0, 6);
      nav.Controls.Add(navHeading);
      AddNav(nav, "dashboard", "Dashboard", AspisIcon.Dashboard);
      AddNav(nav, "scan", "Virus Scan", AspisIcon.Scan);
      AddNav(nav, "cleaner", "PC Cleaner", AspisIcon.Cleaner);
      AddNav(nav, "speed", "Startup & Speed", AspisIcon.Speed);
      AddNav(nav, "quarantine", "Quarantine", AspisIcon.Lock);
      AddNav(nav, "settings", "Settings", AspisIcon.Settings);
      sideStack.Controls.Add(nav, 0, 1);
      Panel footer = new Panel();
      footer.Dock = DockStyle.Fill;
      footer.BackColor = Theme.Sidebar;
      Panel footerDiv = new Panel();
      footerDiv.BackColor = Theme.BorderSoft;
      footerDiv.Location = new Point(14, 10);
      footerDiv.Size = new Size(204, 1);
      footer.Controls.Add(footerDiv);
      Label protTitle = Ui.Label("File Shield", 9.25f, Theme.Text, FontStyle.Bold);
      protTitle.Location = new Point(24, 22);
      protectionStatus = Ui.Label("Active", 8.25f, Theme.Success, FontStyle.Bold);
      protectionStatus.Location = new Point(24, 44);
      Label protSub = Ui.Label("Real-time monitoring", 7.5f, Theme.Muted, FontStyle.Regular);
      protSub.Location = new Point(24, 63);
      protectionToggle = new ToggleSwitch();
      protectionToggle.Location = new Point(172, 26);
      protectionToggle.CheckedChanged += delegate
      {
        if (syncingProtection) return;
        app.SetProtection(protectionToggle.Checked);
      };
      Label version = Ui.Label("AspisGuard 1.0.0", 7.25f, Theme.Muted, FontStyle.Regular);
      version.Location = new Point(24, 110);
      footer.Controls.Add(protTitle);
      footer.Controls.Add(protectionStatus);
      footer.Controls.Add(protSub);
      footer.Controls.Add(protectionToggle);
      footer.Controls.Add(version);
      sideStack.Controls.Add(footer, 0, 2);
      sidebar.Controls.Add(sideStack);
      content = new Panel();
      content.Dock = DockStyle.Fill;
      content.BackColor = Theme.Bg;
      content.Padding = new Padding(30, 20, 30, 24);
      root.Controls.Add(sidebar, 0, 0);
      root.Controls.Add(content, 1, 0);
      Controls.Add(root);
    }
    private void BuildPages()
    {
      DashboardPage = new Pages.DashboardPage(app);
      ScanPage = new Pages.ScanPage(app);
      CleanerPage = new Pages.CleanerPage(app);
      SpeedPage = new Pages.SpeedPage(app);
      QuarantinePage = new Pages.QuarantinePage(app);
      SettingsPage = new Pages.SettingsPage(app);
      AddPage("dashboard", DashboardPage);
      AddPage("scan", ScanPage);
      AddPage("cleaner", CleanerPage);
      AddPage("speed", SpeedPage);
      AddPage("quarantine", QuarantinePage);
      AddPage("settings", SettingsPage);
    }
    private void AddPage(string key, PageBase page)
    {
      page.Visible = false;
      pages[key] = page;
      content.Controls.Add(page);
    }
    private void AddNav(FlowLayoutPanel parent, string key, string text, AspisIcon icon)
    {
      NavButton nav = new NavButton(text, icon);
      nav.Width = 204;
      nav.Margin = new Padding(0, 2, 0, 2);
      // Hands the key to app.Navigate instead of calling NavigateTo here, so clicks take the same
      // path as any other navigation request made through the app.
      nav.Click += delegate { app.Navigate(key); };
      navButtons[key] = nav;
      parent.Controls.Add(nav);
    }
    // --------------------------------------------------------------
    // Navigation
    // --------------------------------------------------------------
    public void NavigateTo(string key)
    {
      // An empty or unknown key falls back to the dashboard. For example, NavigateTo("foo") while
      // on "scan" deactivates the scan page and shows the dashboard.
      if (string.IsNullOrEmpty(key) || !pages.ContainsKey(key)) key = "dashboard";
      // Skips the work only when the requested page is already current and visible. At startup
      // every page is hidden, so the first call always proceeds.
      if (currentPage == key && pages[key].Visible) return;
      PageBase previous;
      // The outgoing page is notified before it is hidden.
      if (!string.IsNullOrEmpty(currentPage) && pages.TryGetValue(currentPage, out previous)) previous.OnDeactivated();
      // Hides every page, not just the previous one, so only one page stays visible even if the
      // visibility state has drifted.
      foreach (KeyValuePair<string, PageBase> kv in pages) kv.Value.Visible = false;
      PageBase next = pages[key];
      next.Visible = true;
      next.BringToFront();
      currentPage = key;
      SetActiveNav(key);
      // Activation runs last, after the page is visible and its nav button is highlighted.
      next.OnActivated();
    }
    private void SetActiveNav(string key)
    {
      foreach (KeyValuePair<string, NavButton> kv in navButtons) kv.Value.Active = kv.Key == key;
    }
    // --------------------------------------------------------------
    // Protection indicator
    // --------------------------------------------------------------
    public void RefreshProtectionUi()
    {
      // May be called from a non-UI thread, so it re-posts itself to the form's thread before
      // touching any controls.
      if (InvokeRequired) { BeginInvoke((Action)RefreshProtectionUi); return; }
      bool on = app.Realtime.IsRunning;
      // The flag brackets the silent update so that any CheckedChanged that still fires is ignored
      // by the toggle's handler.
      syncingProtection = true;
      protectionToggle.SetCheckedSilent(on);
      syncingProtection = false;
      protectionStatus.Text = on ? "Active" : "Paused";
      protectionStatus.ForeColor = on ? Theme.Success : Theme.Warning;
    }
    private void OnProtectionChanged()
    {
      // Protection events can be raised from other threads. Marshalling here keeps
      // RefreshProtectionUi on the UI thread.
      if (InvokeRequired) { BeginInvoke((Action)RefreshProtectionUi); return; }
      RefreshProtectionUi();
    }
    public void Shutdown()
    {
      // Detaches this form from the hub's event, so later protection changes no longer call into
      // it.
      Core.EventHub.ProtectionChanged -= OnProtectionChanged;
      foreach (KeyValuePair<string, PageBase> kv in pages)
      {
        // Each page's Shutdown is isolated, so an exception in one page does not stop the
        // remaining pages from shutting down.
        try { kv.Value.Shutdown(); } catch { }
      }
    }
  }
}
