using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using AspisGuard.Core;

namespace AspisGuard.UI.Pages
{
    /// <summary>
    /// Overview: File Shield state, the last scan with a Quick scan button, and the MetricsRail
    /// totals.
    /// </summary>
    public class DashboardPage : PageBase
    {
        private readonly RoundedPanel statusCard;
        private readonly IconBadge statusBadge;
        private readonly Label statusTitle;
        private readonly Label statusText;
        private readonly Label lastScanLabel;
        private readonly FlatButton quickScanButton;
        private readonly MetricsRail metrics;

        public DashboardPage(AppContext app) : base(app)
        {
            TableLayoutPanel layout = new TableLayoutPanel();
            layout.Dock = DockStyle.Fill;
            layout.ColumnCount = 1;
            layout.RowCount = 4;
            layout.BackColor = Theme.Bg;
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 68f));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 150f));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 118f));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            layout.Controls.Add(Ui.PageHeader("Dashboard", "Protection status and activity at a glance"), 0, 0);

            statusCard = new RoundedPanel();
            statusCard.Dock = DockStyle.Fill;
            statusCard.Margin = new Padding(0, 0, 0, 14);
            statusCard.FillColor = Theme.Card;
            statusCard.BorderColor = Theme.BorderSoft;
            statusCard.Radius = 12;

            statusBadge = new IconBadge();
            statusBadge.Size = new Size(56, 56);
            statusBadge.Location = new Point(24, 28);
            statusTitle = Ui.Label(string.Empty, 15f, Theme.Text, FontStyle.Bold);
            statusTitle.Location = new Point(96, 26);
            statusText = Ui.Label(string.Empty, 9f, Theme.TextSoft);
            statusText.Location = new Point(98, 58);
            lastScanLabel = Ui.Label(string.Empty, 8.5f, Theme.Muted);
            lastScanLabel.Location = new Point(98, 84);

            quickScanButton = new FlatButton("Quick scan", ButtonStyle.Primary);
            quickScanButton.Icon = AspisIcon.Scan;
            quickScanButton.Size = new Size(140, 40);
            quickScanButton.Click += delegate
            {
                App.Navigate("scan");
                ((MainForm)App.MainForm).ScanPage.StartScan(ScanKind.Quick, false);
            };

            statusCard.Controls.Add(statusBadge);
            statusCard.Controls.Add(statusTitle);
            statusCard.Controls.Add(statusText);
            statusCard.Controls.Add(lastScanLabel);
            statusCard.Controls.Add(quickScanButton);
            statusCard.Resize += delegate { quickScanButton.Location = new Point(statusCard.Width - 24 - quickScanButton.Width, 44); };
            layout.Controls.Add(statusCard, 0, 1);

            metrics = new MetricsRail();
            metrics.Dock = DockStyle.Fill;
            metrics.Margin = new Padding(0, 0, 0, 14);
            layout.Controls.Add(metrics, 0, 2);
            Controls.Add(layout);

            EventHub.StatsChanged += OnChanged;
            EventHub.ProtectionChanged += OnChanged;
            EventHub.DefinitionsChanged += OnChanged;
            RefreshData();
        }

        public override void OnActivated() { RefreshData(); }

        public override void Shutdown()
        {
            EventHub.StatsChanged -= OnChanged;
            EventHub.ProtectionChanged -= OnChanged;
            EventHub.DefinitionsChanged -= OnChanged;
        }

        private void OnChanged()
        {
            // Hub events arrive on worker threads too; the refresh runs on the UI thread.
            if (IsDisposed) return;
            if (InvokeRequired) { try { BeginInvoke(new Action(RefreshData)); } catch { } return; }
            RefreshData();
        }

        private void RefreshData()
        {
            bool on = App.Realtime.IsRunning;
            statusBadge.Icon = on ? AspisIcon.ShieldCheck : AspisIcon.Warning;
            statusBadge.Accent = on ? Theme.Success : Theme.Warning;
            statusBadge.Invalidate();
            statusTitle.Text = on ? "You are protected" : "File Shield is paused";
            statusText.Text = on ? "File Shield is watching your folders for new threats." : "New files are not scanned until File Shield is switched on.";

            Stats stats = StatsStore.Current;
            lastScanLabel.Text = string.IsNullOrEmpty(stats.LastScanUtc)
                ? "No scan has been run yet"
                : "Last scan: " + Theme.RelativeDate(stats.LastScanUtc) + "  -  " + stats.LastScanKind + "  -  "
                  + stats.LastScanThreats + (stats.LastScanThreats == 1 ? " threat" : " threats");

            int hashes = SignatureDatabase.HashCount;
            string definitions = File.Exists(AppPaths.ExternalDefinitions) ? "v" + SignatureDatabase.Version.ToString(CultureInfo.InvariantCulture) : "Built-in";
            string definitionsSub = hashes + (hashes == 1 ? " hash" : " hashes");
            DateTime updated;
            if (DateTime.TryParse(SignatureDatabase.Updated, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out updated))
                definitionsSub += " - " + updated.ToString("MMM d", CultureInfo.InvariantCulture);
            metrics.SetData(stats.ThreatsQuarantined.ToString("#,##0"), stats.LastScanThreats > 0, stats.FilesScanned.ToString("#,##0"),
                SystemInfo.FormatBytes(stats.JunkCleanedBytes), definitions, definitionsSub);
        }
    }
}
