/*
 * Shared look for the UI: fixed palette colors, a cache of font objects, and helpers for rounded
 * paths, severity colors, color blending, shortened paths and relative dates. It also makes native
 * calls that switch window title bars and scrollbars to dark mode. Controls that have no window
 * handle yet are handled by hooking HandleCreated, so these calls can be made right after a
 * control is constructed. The font cache is the only mutable state, and a lock guards it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows.Forms;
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
    /// <summary>
    /// FontGate guards Fonts, so GetFont can be called from any thread. Cached fonts are shared by
    /// every caller and stay alive for the process, so a caller must not dispose one.
    /// </summary>
    private static readonly object FontGate = new object();
    private static readonly Dictionary<string, Font> Fonts = new Dictionary<string, Font>();
    /// <summary>Returns a cached Segoe UI font for the given point size and style.</summary>
    public static Font GetFont(float size, FontStyle style)
    {
      // The key rounds the size to one decimal in invariant culture and appends the numeric style.
      // For example, 9f Regular becomes "9.0|0", and sizes that round to the same tenth share one
      // font.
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
      // A zero or negative radius gives a plain rectangle.
      if (radius <= 0f) { path.AddRectangle(rect); return path; }
      // The corner diameter is capped at the shorter side so arcs never overlap. For example, a
      // 100 x 20 rect with radius 12 gets d = 20, which makes fully round ends.
      float d = Math.Min(radius * 2f, Math.Min(rect.Width, rect.Height));
      RectangleF a = new RectangleF(rect.X, rect.Y, d, d);
      // The corners are added clockwise: top-left, top-right, bottom-right, then bottom-left. Each
      // step moves the same square box, and CloseFigure joins the straight edges.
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
    /// <summary>
    /// Matching ignores case. Any value other than High or Low, including null, gets the Warning
    /// color.
    /// </summary>
    public static Color SeverityColor(string severity)
    {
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
      // The amount is clamped to 0..1 and each channel is truncated. For example, blending black
      // to white at 0.5 gives 127 per channel.
      amount = Math.Max(0.0, Math.Min(1.0, amount));
      return Color.FromArgb(
        (int)(from.A + (to.A - from.A) * amount),
        (int)(from.R + (to.R - from.R) * amount),
        (int)(from.G + (to.G - from.G) * amount),
        (int)(from.B + (to.B - from.B) * amount));
    }
    public static Color Alpha(Color color, int alpha) { return Color.FromArgb(Math.Max(0, Math.Min(255, alpha)), color); }
    /// <summary>Shortens a long path with a middle ellipsis so it fits on one line.</summary>
    public static string ShortPath(string path, int maxLength)
    {
      if (string.IsNullOrEmpty(path)) return string.Empty;
      if (path.Length <= maxLength) return path;
      // The head keeps about half the budget and the tail takes the rest, each with at least 8
      // characters. For example, a 100-character path with maxLength 40 keeps 18 + "..." + 19 =
      // 40. Any shortened result is at least 19 characters long.
      int keep = Math.Max(8, (maxLength - 3) / 2);
      int tail = Math.Max(8, maxLength - keep - 3);
      return path.Substring(0, keep) + "..." + path.Substring(path.Length - tail);
    }
    public static string RelativeDate(string iso)
    {
      if (string.IsNullOrEmpty(iso)) return "Never";
      DateTime parsed;
      // RoundtripKind keeps a trailing Z or offset as UTC or local time. A stamp without a zone
      // stays Unspecified and is taken as local time as written.
      if (!DateTime.TryParse(iso, null, DateTimeStyles.RoundtripKind, out parsed)) return "Unknown";
      DateTime local = parsed.Kind == DateTimeKind.Unspecified ? parsed : parsed.ToLocalTime();
      TimeSpan gap = DateTime.Now - local;
      // The value is truncated to whole units. For example, 5.5 minutes gives "5 min ago" and 36
      // hours gives "1 day ago". A future time counts as "Just now", and 7 days or more falls back
      // to the date.
      if (gap.TotalSeconds < 60) return "Just now";
      if (gap.TotalMinutes < 60) return (int)gap.TotalMinutes + " min ago";
      if (gap.TotalHours < 24) return (int)gap.TotalHours + " hr ago";
      if (gap.TotalDays < 7) return ((int)gap.TotalDays) + (gap.TotalDays >= 2 ? " days ago" : " day ago");
      return local.ToString("MMM d, yyyy", CultureInfo.InvariantCulture);
    }
    public static string DateTimeText(string iso)
    {
      if (string.IsNullOrEmpty(iso)) return "Unknown";
      DateTime parsed;
      if (!DateTime.TryParse(iso, null, DateTimeStyles.RoundtripKind, out parsed)) return "Unknown";
      // Two spaces separate the date from the 24-hour time.
      return (parsed.Kind == DateTimeKind.Unspecified ? parsed : parsed.ToLocalTime()).ToString("MMM d, yyyy  HH:mm", CultureInfo.InvariantCulture);
    }
    // -------------------- native form helpers --------------------
    [DllImport("dwmapi.dll", PreserveSig = true)]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);
    public static void ApplyDarkTitleBar(Form form)
    {
      if (form == null) return;
      // Without a handle, the call is deferred to HandleCreated. That subscription also reapplies
      // the setting if the handle is ever recreated.
      if (form.IsHandleCreated) { ApplyDarkTitleBar(form.Handle); return; }
      form.HandleCreated += delegate { ApplyDarkTitleBar(form.Handle); };
    }
    private static void ApplyDarkTitleBar(IntPtr handle)
    {
      try
      {
        int dark = 1;
        // Tries attribute 20 first and retries with 19 only if that call returns a non-zero
        // result. Any exception from the native call is swallowed, so the title bar simply stays
        // as it was.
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
      // Same deferral as the title bar: applied now if the handle exists, otherwise on each
      // HandleCreated.
      if (control.IsHandleCreated) { ApplyScrollbarTheme(control.Handle); return; }
      control.HandleCreated += delegate { ApplyScrollbarTheme(control.Handle); };
    }
    private static void ApplyScrollbarTheme(IntPtr handle)
    {
      // Applies the DarkMode_Explorer theme name to the control's window. Failures are ignored.
      try { SetWindowTheme(handle, "DarkMode_Explorer", null); } catch { }
    }
  }
}
