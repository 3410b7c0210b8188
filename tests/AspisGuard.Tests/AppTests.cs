using System.Collections.Generic;
using System.Windows.Forms;
using AspisGuard.UI;
using Xunit;

namespace AspisGuard.Tests
{
    public class AppTests
    {
        [Fact]
        public void ProgramOpensEveryPageAndClosesCleanly()
        {
            AppContext app = new AppContext();
            MainForm window = (MainForm)app.MainForm;
            List<string> shown = new List<string>();
            Timer timer = new Timer { Interval = 200 };
            timer.Tick += delegate
            {
                timer.Stop();
                foreach (string key in new[] { "scan", "cleaner", "speed", "quarantine", "settings", "dashboard" })
                {
                    window.NavigateTo(key);
                    foreach (Control page in window.SettingsPage.Parent.Controls)
                        if (page.Visible) shown.Add(key + ":" + page.GetType().Name);
                }
                app.Exit();
            };
            timer.Start();
            Application.Run(app);

            Assert.Equal(new[] { "scan:ScanPage", "cleaner:CleanerPage", "speed:SpeedPage", "quarantine:QuarantinePage", "settings:SettingsPage", "dashboard:DashboardPage" }, shown);
            Assert.True(window.IsDisposed);
            Assert.False(app.Realtime.IsRunning);
        }
    }
}
