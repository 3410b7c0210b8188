using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
namespace AspisGuard.UI
{
  public class MainForm : Form
  {
    private readonly AppContext app;
    private Panel content;
    private readonly Dictionary<string, NavButton> navButtons = new Dictionary<string, NavButton>();
    private readonly Dictionary<string, PageBase> pages = new Dictionary<string, PageBase>();
    private ToggleSwitch protectionToggle;
    private Label protectionStatus;
    private bool syncingProtection;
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
        // Icon extraction is best effort; if it fails the form keeps its default icon.
        Icon icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        if (icon != null) Icon = icon;
      }
      catch { }
      Theme.ApplyDarkTitleBar(this);
      BuildLayout();
      BuildPages();
      // This static subscription would keep the form alive after closing, so Shutdown must
      // unsubscribe it.
      Core.EventHub.ProtectionChanged += OnProtectionChanged;
      // The toggle is synced to the real protection state before the first page is shown, not left
      // at its default.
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
      root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 232f));
      root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
      SidebarPanel sidebar = new SidebarPanel();
      sidebar.Dock = DockStyle.Fill;
      TableLayoutPanel sideStack = new TableLayoutPanel();
      sideStack.Dock = DockStyle.Fill;
      sideStack.ColumnCount = 1;
      sideStack.RowCount = 3;
      sideStack.BackColor = Theme.Sidebar;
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
        // Ignore changes made by RefreshProtectionUi; only a user flip should reach
        // app.SetProtection.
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
      // All pages share the content panel and start hidden; NavigateTo makes exactly one visible.
      page.Visible = false;
      pages[key] = page;
      content.Controls.Add(page);
    }
    private void AddNav(FlowLayoutPanel parent, string key, string text, AspisIcon icon)
    {
      NavButton nav = new NavButton(text, icon);
      nav.Width = 204;
      nav.Margin = new Padding(0, 2, 0, 2);
      // Nav clicks go through app.Navigate instead of calling NavigateTo directly, so sidebar
      // clicks take the same route as any other navigation request.
      nav.Click += delegate { app.Navigate(key); };
      navButtons[key] = nav;
      parent.Controls.Add(nav);
    }
    // --------------------------------------------------------------
    // Navigation
    // --------------------------------------------------------------
    public void NavigateTo(string key)
    {
      // Unknown, null or empty keys fall back to the dashboard, so navigation always ends on a
      // registered page.
      if (string.IsNullOrEmpty(key) || !pages.ContainsKey(key)) key = "dashboard";
      // Navigating to the page already shown does nothing, so OnDeactivated and OnActivated are
      // not fired again for the same page.
      if (currentPage == key && pages[key].Visible) return;
      PageBase previous;
      // The old page is told it is leaving before any visibility changes. OnActivated on the new
      // page runs last, after it is visible and its nav button is highlighted.
      if (!string.IsNullOrEmpty(currentPage) && pages.TryGetValue(currentPage, out previous)) previous.OnDeactivated();
      foreach (KeyValuePair<string, PageBase> kv in pages) kv.Value.Visible = false;
      PageBase next = pages[key];
      next.Visible = true;
      next.BringToFront();
      currentPage = key;
      SetActiveNav(key);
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
      // Runs on the UI thread because it touches controls; calls from other threads are re-posted
      // with BeginInvoke and return at once, so the refresh happens later, not before this
      // returns.
      if (InvokeRequired) { BeginInvoke((Action)RefreshProtectionUi); return; }
      bool on = app.Realtime.IsRunning;
      // The flag stays set while the toggle is updated, so the CheckedChanged handler skips
      // app.SetProtection and showing the current state never feeds back as a user request.
      syncingProtection = true;
      protectionToggle.SetCheckedSilent(on);
      syncingProtection = false;
      protectionStatus.Text = on ? "Active" : "Paused";
      protectionStatus.ForeColor = on ? Theme.Success : Theme.Warning;
    }
    private void OnProtectionChanged()
    {
      // Event raisers may use a worker thread, so the refresh is marshalled to the UI thread.
      if (InvokeRequired) { BeginInvoke((Action)RefreshProtectionUi); return; }
      RefreshProtectionUi();
    }
    /// <summary>
    /// Each page is shut down separately, so one failing page does not stop the others.
    /// </summary>
    public void Shutdown()
    {
      Core.EventHub.ProtectionChanged -= OnProtectionChanged;
      foreach (KeyValuePair<string, PageBase> kv in pages)
      {
        try { kv.Value.Shutdown(); } catch { }
      }
    }
  }
}
namespace AspisGuard.UI
{
  // ===================================================================
  // Theme: a refined "cool graphite" dark palette paired with one
  // restrained teal accent. Helpers are collected here so every page
  // draws with the exact same tokens.
  // ===================================================================
  public static class Theme
  {
    public static readonly Color Bg = Color.FromArgb(9, 11, 15);
    public static readonly Color BgSoft = Color.FromArgb(13, 16, 22);
    public static readonly Color Sidebar = Color.FromArgb(11, 14, 19);
    public static readonly Color SidebarDeep = Color.FromArgb(7, 9, 12);
    public static readonly Color Card = Color.FromArgb(17, 21, 27);
    public static readonly Color CardAlt = Color.FromArgb(21, 26, 33);
    public static readonly Color CardHover = Color.FromArgb(28, 34, 42);
    public static readonly Color Border = Color.FromArgb(36, 44, 54);
    public static readonly Color BorderSoft = Color.FromArgb(27, 34, 43);
    public static readonly Color Accent = Color.FromArgb(20, 184, 166);
    public static readonly Color AccentHover = Color.FromArgb(45, 212, 191);
    public static readonly Color AccentDark = Color.FromArgb(13, 148, 136);
    public static readonly Color AccentSoft = Color.FromArgb(16, 43, 39);
    public static readonly Color Text = Color.FromArgb(232, 238, 244);
    public static readonly Color TextSoft = Color.FromArgb(181, 192, 204);
    public static readonly Color Muted = Color.FromArgb(136, 148, 161);
    public static readonly Color Danger = Color.FromArgb(248, 113, 113);
    public static readonly Color DangerDark = Color.FromArgb(220, 38, 38);
    public static readonly Color DangerSoft = Color.FromArgb(42, 22, 24);
    public static readonly Color Warning = Color.FromArgb(251, 191, 36);
    public static readonly Color WarningSoft = Color.FromArgb(42, 34, 18);
    public static readonly Color Success = Color.FromArgb(74, 222, 128);
    public static readonly Color SuccessSoft = Color.FromArgb(18, 37, 26);
    public static readonly Color Info = Color.FromArgb(96, 165, 250);
    private static readonly object FontGate = new object();
    private static readonly Dictionary<string, Font> Fonts = new Dictionary<string, Font>();
    /// <summary>Returns a cached Segoe UI font for the given point size and style.</summary>
    public static Font GetFont(float size, FontStyle style)
    {
      // The cache key rounds size to one decimal with invariant culture, e.g. 9.25f and 9.3f both
      // give "9.3|1" for bold. Sizes that differ only past the first decimal share the first Font
      // created.
      string key = size.ToString("0.0", CultureInfo.InvariantCulture) + "|" + (int)style;
      lock (FontGate)
      {
        Font font;
        if (!Fonts.TryGetValue(key, out font))
        {
          font = new Font("Segoe UI", size, style, GraphicsUnit.Point);
          Fonts[key] = font;
        }
        return font;
      }
    }
    public static GraphicsPath RoundedPath(RectangleF rect, float radius)
    {
      GraphicsPath path = new GraphicsPath();
      // A zero or negative radius yields a plain rectangle. The caller owns the returned path and
      // should dispose it.
      if (radius <= 0f) { path.AddRectangle(rect); return path; }
      // The corner diameter is clamped to the smaller side so the arcs never overlap. For example,
      // a 40x20 rect with radius 16 uses d = 20, giving round ends.
      float d = Math.Min(radius * 2f, Math.Min(rect.Width, rect.Height));
      RectangleF a = new RectangleF(rect.X, rect.Y, d, d);
      path.AddArc(a, 180f, 90f);
      a.X = rect.Right - d;
      path.AddArc(a, 270f, 90f);
      a.Y = rect.Bottom - d;
      path.AddArc(a, 0f, 90f);
      a.X = rect.X;
      path.AddArc(a, 90f, 90f);
      path.CloseFigure();
      return path;
    }
    public static Color SeverityColor(string severity)
    {
      // Matching ignores case; null and any value other than High or Low fall through to the
      // warning colour.
      if (string.Equals(severity, "High", StringComparison.OrdinalIgnoreCase)) return Danger;
      if (string.Equals(severity, "Low", StringComparison.OrdinalIgnoreCase)) return Info;
      return Warning;
    }
    public static Color SeveritySoft(string severity)
    {
      if (string.Equals(severity, "High", StringComparison.OrdinalIgnoreCase)) return DangerSoft;
      if (string.Equals(severity, "Low", StringComparison.OrdinalIgnoreCase)) return Color.FromArgb(20, 36, 56);
      return WarningSoft;
    }
    public static Color Blend(Color from, Color to, double amount)
    {
      // The amount is clamped to 0..1, so the result never leaves the range between the two
      // colours. Each channel is truncated toward zero, e.g. 0 to 255 at 0.5 gives 127.
      amount = Math.Max(0.0, Math.Min(1.0, amount));
      return Color.FromArgb(
        (int)(from.A + (to.A - from.A) * amount),
        (int)(from.R + (to.R - from.R) * amount),
        (int)(from.G + (to.G - from.G) * amount),
        (int)(from.B + (to.B - from.B) * amount));
    }
    /// <summary>
    /// Alpha is clamped to 0..255 so Color.FromArgb does not throw.
    /// </summary>
    public static Color Alpha(Color color, int alpha) { return Color.FromArgb(Math.Max(0, Math.Min(255, alpha)), color); }
    /// <summary>Shortens a long path with a middle ellipsis so it fits on one line.</summary>
    public static string ShortPath(string path, int maxLength)
    {
      if (string.IsNullOrEmpty(path)) return string.Empty;
      if (path.Length <= maxLength) return path;
      // Keeps at least 8 characters at each end, so for small maxLength the result can be longer
      // than maxLength. For example, a 100-char path with maxLength 40 keeps 18 at the start and
      // 19 at the end, giving 18+3+19 = 40.
      int keep = Math.Max(8, (maxLength - 3) / 2);
      int tail = Math.Max(8, maxLength - keep - 3);
      return path.Substring(0, keep) + "..." + path.Substring(path.Length - tail);
    }
    public static string RelativeDate(string iso)
    {
      if (string.IsNullOrEmpty(iso)) return "Never";
      DateTime parsed;
      // Parsing uses the current culture. RoundtripKind keeps a trailing Z or offset, so
      // ToLocalTime converts UTC stamps, while unspecified-kind stamps are treated as local.
      if (!DateTime.TryParse(iso, null, DateTimeStyles.RoundtripKind, out parsed)) return "Unknown";
      DateTime local = parsed.Kind == DateTimeKind.Unspecified ? parsed : parsed.ToLocalTime();
      TimeSpan gap = DateTime.Now - local;
      // A timestamp in the future gives a negative gap and also shows "Just now".
      if (gap.TotalSeconds < 60) return "Just now";
      if (gap.TotalMinutes < 60) return (int)gap.TotalMinutes + " min ago";
      if (gap.TotalHours < 24) return (int)gap.TotalHours + " hr ago";
      // Values are truncated, so 1.9 days reads "1 day ago" and from 2 days on the plural is used.
      if (gap.TotalDays < 7) return ((int)gap.TotalDays) + (gap.TotalDays >= 2 ? " days ago" : " day ago");
      return local.ToString("MMM d, yyyy", CultureInfo.InvariantCulture);
    }
    public static string DateTimeText(string iso)
    {
      if (string.IsNullOrEmpty(iso)) return "Unknown";
      DateTime parsed;
      if (!DateTime.TryParse(iso, null, DateTimeStyles.RoundtripKind, out parsed)) return "Unknown";
      return (parsed.Kind == DateTimeKind.Unspecified ? parsed : parsed.ToLocalTime()).ToString("MMM d, yyyy  HH:mm", CultureInfo.InvariantCulture);
    }
    // -------------------- native form helpers --------------------
    [DllImport("dwmapi.dll", PreserveSig = true)]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);
    public static void ApplyDarkTitleBar(Form form)
    {
      if (form == null) return;
      // A handle may not exist yet during construction; in that case the attribute is applied when
      // HandleCreated fires, so calling this early still works.
      if (form.IsHandleCreated) { ApplyDarkTitleBar(form.Handle); return; }
      form.HandleCreated += delegate { ApplyDarkTitleBar(form.Handle); };
    }
    private static void ApplyDarkTitleBar(IntPtr handle)
    {
      try
      {
        int dark = 1;
        // DWM attribute 20 is tried first and 19 only when 20 returns a non-zero HRESULT, so one
        // of the two values is accepted. Exceptions are swallowed and the title bar simply stays
        // light.
        if (DwmSetWindowAttribute(handle, 20, ref dark, Marshal.SizeOf(typeof(int))) != 0)
          DwmSetWindowAttribute(handle, 19, ref dark, Marshal.SizeOf(typeof(int)));
      }
      catch { }
    }
    [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
    private static extern int SetWindowTheme(IntPtr hwnd, string subAppName, string subIdList);
    public static void DarkenScrollbars(Control control)
    {
      if (control == null) return;
      if (control.IsHandleCreated) { ApplyScrollbarTheme(control.Handle); return; }
      // A control with no handle yet gets the dark scrollbar theme when its handle is created.
      control.HandleCreated += delegate { ApplyScrollbarTheme(control.Handle); };
    }
    private static void ApplyScrollbarTheme(IntPtr handle)
    {
      try { SetWindowTheme(handle, "DarkMode_Explorer", null); } catch { }
    }
  }
}
