/*
 * Starts File Shield if the settings enable it, creates the main window and the tray icon, and
 * checks once a minute whether the daily scheduled scan is due. When MinimizeToTray is on, a user
 * closing the window only hides it; Exit sets a flag that lets the close go through. Because the
 * window is MainForm, closing it ends the context, and ExitThreadCore then tears everything down.
 * Threat events from EventHub become tray balloons, marshalled onto the window's thread.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows.Forms;
using AspisGuard.Core;

namespace AspisGuard.UI
{
    /// <summary>
    /// Owns what lives as long as the program: File Shield, the main window, the tray icon and the
    /// daily scan timer.
    /// </summary>
    public class AppContext : ApplicationContext
    {
        private readonly MainForm window;
        private readonly NotifyIcon tray;
        private readonly Timer scheduleTimer;
        /// <summary>
        /// Set by Exit so that OnWindowClosing stops turning the close into a hide.
        /// </summary>
        private bool exiting;

        public AppContext()
        {
            Realtime = new RealTimeProtection();
            // The protection object always exists, so SetProtection can start it later even when
            // it is off at launch.
            if (SettingsStore.Current.RealTimeEnabled) Realtime.Start();
            EventHub.ThreatDetected += OnThreatDetected;

            window = new MainForm(this);
            window.FormClosing += OnWindowClosing;
            // Assigning MainForm makes the application thread end when this window closes, which
            // leads to ExitThreadCore.
            MainForm = window;

            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Items.Add("Open " + AppInfo.Name, null, delegate { Navigate("dashboard"); });
            menu.Items.Add("Exit", null, delegate { Exit(); });
            tray = new NotifyIcon();
            // Falls back to the generic application icon when the window has none.
            tray.Icon = window.Icon ?? SystemIcons.Application;
            tray.Text = AppInfo.Name;
            tray.ContextMenuStrip = menu;
            tray.DoubleClick += delegate { Navigate("dashboard"); };
            tray.Visible = true;

            scheduleTimer = new Timer();
            // The timer only polls; CheckScheduledScan decides whether the configured hour has
            // come.
            scheduleTimer.Interval = 60 * 1000;
            scheduleTimer.Tick += delegate { CheckScheduledScan(); };
            scheduleTimer.Start();

            window.Show();
            // Startup Guard runs once per start, off the UI thread; findings arrive as
            // ThreatDetected balloons.
            Task.Run(delegate { StartupManager.RunStartupGuard(); });
        }

        public RealTimeProtection Realtime { get; private set; }

        public void SetProtection(bool on)
        {
            SettingsStore.Current.RealTimeEnabled = on;
            SettingsStore.Save();
            if (on)
            {
                Realtime.Start();
                EventHub.RaiseProtectionChanged();
            }
            else Realtime.Stop();
        }

        public void Navigate(string key)
        {
            // Brings a hidden or minimized window back before switching page, so tray actions
            // always bring it forward.
            if (!window.Visible) window.Show();
            if (window.WindowState == FormWindowState.Minimized) window.WindowState = FormWindowState.Normal;
            window.Activate();
            window.NavigateTo(key);
        }

        public void ShowBalloon(string title, string text, ToolTipIcon icon)
        {
            // With notifications off, every balloon is suppressed, including threat balloons.
            if (!SettingsStore.Current.Notifications) return;
            // Threat events can arrive from a background thread, for example from the Startup
            // Guard task. The call then re-posts itself onto the window's thread.
            if (window.InvokeRequired) { window.BeginInvoke((Action)delegate { ShowBalloon(title, text, icon); }); return; }
            // 5000 is the display time in milliseconds that is passed to the tray icon.
            tray.ShowBalloonTip(5000, title, text, icon);
        }

        public void Exit()
        {
            exiting = true;
            // With exiting set, the close is not cancelled, so the window closes and the context
            // ends.
            window.Close();
        }

        private void OnThreatDetected(ThreatInfo threat)
        {
            ShowBalloon(threat.Quarantined ? "Threat quarantined" : "Threat detected",
                threat.Name + "\n" + threat.Path + (threat.Quarantined ? "\nMoved to the quarantine vault." : "\nReview it in AspisGuard."),
                ToolTipIcon.Warning);
        }

        private void CheckScheduledScan()
        {
            Settings settings = SettingsStore.Current;
            string today = DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // The date is local and yyyy-MM-dd. For example, with the hour set to 3, the first
            // tick during hour 3 runs the scan, and later ticks that day find today's date already
            // stored and skip.
            if (!settings.ScheduledScanEnabled || DateTime.Now.Hour != settings.ScheduledScanHour || settings.LastScheduledScan == today) return;
            // A scan in progress leaves the date unrecorded, so a later tick within the same hour
            // tries again.
            if (window.ScanPage.IsRunning) return;
            // The date is recorded and saved before the scan starts, so the next tick cannot start
            // a second scan.
            settings.LastScheduledScan = today;
            SettingsStore.Save();
            window.ScanPage.StartScan(ScanKind.Quick, true);
        }

        private void OnWindowClosing(object sender, FormClosingEventArgs e)
        {
            // Closing the window keeps File Shield running in the tray unless the user exits.
            if (!exiting && e.CloseReason == CloseReason.UserClosing && SettingsStore.Current.MinimizeToTray)
            {
                e.Cancel = true;
                window.Hide();
            }
        }

        protected override void ExitThreadCore()
        {
            // The timer is stopped and the handler removed before disposal, so no tick or balloon
            // reaches objects that are being torn down.
            scheduleTimer.Stop();
            EventHub.ThreatDetected -= OnThreatDetected;
            window.Shutdown();
            Realtime.Dispose();
            // The icon is hidden before it is disposed, so it leaves the notification area.
            tray.Visible = false;
            tray.Dispose();
            base.ExitThreadCore();
        }
    }
}
