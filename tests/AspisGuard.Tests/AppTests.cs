/*
 * End-to-end checks that run the real application inside Application.Run. RunLoop starts a timer
 * that runs the test body once the loop is up, and each body finishes by calling app.Exit so
 * Application.Run returns before the assertions run. One test visits every page, reads the
 * dashboard texts, and checks that closing the window hides it to the tray. The other drives the
 * private CheckScheduledScan through reflection and polls until the scan has removed a planted
 * file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using AspisGuard.Core;
using AspisGuard.UI;
using AppContext = AspisGuard.UI.AppContext;
using Xunit;

namespace AspisGuard.Tests
{
    public class AppTests
    {
        [Fact]
        public void ProgramOpensEveryPageHidesToTrayAndExits()
        {
            AppContext app = new AppContext();
            MainForm window = (MainForm)app.MainForm;
            List<string> shown = new List<string>();
            bool hiddenToTray = false;
            string pausedText = null, lastScanText = null;
            // A stamp written without a zone is local time.
            StatsStore.Current.LastScanUtc = DateTime.Now.AddMinutes(-5.5).ToString("s");
            RunLoop(app, delegate
            {
                foreach (string key in new[] { "scan", "cleaner", "speed", "quarantine", "settings", "dashboard" })
                {
                    window.NavigateTo(key);
                    // The siblings of SettingsPage are all the pages. The expected list holds one
                    // entry per key, so exactly one page may be visible after each navigation.
                    foreach (Control page in window.SettingsPage.Parent.Controls)
                        if (page.Visible) shown.Add(key + ":" + page.GetType().Name);
                }
                app.SetProtection(false);
                pausedText = Texts(window.DashboardPage).FirstOrDefault(t => t.Contains("File Shield is paused"));
                lastScanText = Texts(window.DashboardPage).FirstOrDefault(t => t.StartsWith("Last scan: "));
                app.SetProtection(true);
                // Closing must hide the window, not dispose it. This is checked before Exit, which
                // is expected to dispose it and stop real-time protection.
                window.Close();
                hiddenToTray = !window.Visible && !window.IsDisposed;
                app.Exit();
            });

            Assert.Equal(new[] { "scan:ScanPage", "cleaner:CleanerPage", "speed:SpeedPage", "quarantine:QuarantinePage", "settings:SettingsPage", "dashboard:DashboardPage" }, shown);
            Assert.NotNull(pausedText);
            Assert.StartsWith("Last scan: 5 min ago", lastScanText);
            Assert.True(hiddenToTray);
            Assert.True(window.IsDisposed);
            Assert.False(app.Realtime.IsRunning);
        }

        [Fact]
        public void DailyScanRunsSilentlyOnceAndQuarantines()
        {
            Settings settings = SettingsStore.Current;
            // Real-time protection is off so only the scheduled scan can remove the file. The hour
            // is set to now and the last-run stamp is cleared so a scan is due.
            settings.RealTimeEnabled = false;
            settings.ScheduledScanEnabled = true;
            settings.ScheduledScanHour = DateTime.Now.Hour;
            settings.LastScheduledScan = string.Empty;
            string downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            Directory.CreateDirectory(downloads);
            string threat = Path.Combine(downloads, "daily.com");
            File.WriteAllText(threat, ScanTests.Eicar);
            try
            {
                AppContext app = new AppContext();
                MainForm window = (MainForm)app.MainForm;
                MethodInfo tick = typeof(AppContext).GetMethod("CheckScheduledScan", BindingFlags.NonPublic | BindingFlags.Instance);
                bool startedTwice = false;
                RunLoop(app, delegate
                {
                    tick.Invoke(app, null);
                    DateTime deadline = DateTime.Now.AddSeconds(60);
                    Timer wait = new Timer { Interval = 100 };
                    wait.Tick += delegate
                    {
                        // Polls every 100 ms until the scan has stopped and the file is gone, or
                        // until a 60 s deadline passes.
                        if ((window.ScanPage.IsRunning || File.Exists(threat)) && DateTime.Now < deadline) return;
                        wait.Stop();
                        // A second check on the same day must not start another scan.
                        tick.Invoke(app, null);
                        startedTwice = window.ScanPage.IsRunning;
                        app.Exit();
                    };
                    wait.Start();
                });

                Assert.False(startedTwice);
                Assert.Equal(DateTime.Now.ToString("yyyy-MM-dd"), settings.LastScheduledScan);
                Assert.False(File.Exists(threat));
                Assert.Contains(QuarantineManager.GetAll(), e => e.OriginalPath == threat);
            }
            finally
            {
                // Settings are restored and saved even if an assertion fails, so later tests start
                // with protection on.
                settings.RealTimeEnabled = true;
                settings.ScheduledScanEnabled = true;
                SettingsStore.Save();
            }
        }

        private static void RunLoop(AppContext app, Action work)
        {
            Timer timer = new Timer { Interval = 200 };
            // The Windows Forms timer ticks on the UI thread once the loop runs. Stopping it first
            // makes the work run exactly once.
            timer.Tick += delegate { timer.Stop(); work(); };
            timer.Start();
            Application.Run(app);
        }

        /// <summary>
        /// Depth-first: a control's own text comes first, then the texts of all its descendants.
        /// </summary>
        private static IEnumerable<string> Texts(Control control)
        {
            yield return control.Text;
            foreach (Control child in control.Controls)
                foreach (string text in Texts(child)) yield return text;
        }
    }
}
