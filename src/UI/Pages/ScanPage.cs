/*
 * Runs the virus-scan page, which has three cards: one to pick Quick, Full or a custom folder, one
 * for progress, and one for results. StartScan checks the choice and passes it to StartScanAsync.
 * That method locks the controls, runs ScanEngine.Run on a worker thread with progress reported
 * through OnProgress, and then fills the results card from the summary. The results list and the
 * ThreatRow controls in resultsScroll are kept one-to-one. AddResultRows builds both, and
 * RemoveRow and QuarantineAll rebuild or shrink them and refresh the header. The running and
 * shuttingDown flags block a second scan and keep late callbacks from touching controls after
 * Shutdown or disposal.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using AspisGuard.Core;

namespace AspisGuard.UI.Pages
{
    public class ScanPage : PageBase
    {
        private readonly SegmentButton quickSegment;
        private readonly SegmentButton fullSegment;
        private readonly SegmentButton customSegment;
        private readonly FlatButton browseButton;
        private readonly Label customPathLabel;
        private readonly FlatButton startButton;

        private readonly Label progressStatus;
        private readonly Label progressCounts;
        private readonly Label currentLabel;
        private readonly SmoothBar progressBar;
        private readonly FlatButton cancelButton;

        private readonly Label resultsTitle;
        private readonly Label resultsSubtitle;
        private readonly FlatButton quarantineAllButton;
        private readonly FlowLayoutPanel resultsScroll;
        private readonly EmptyState emptyState;

        private RoundedPanel modeCard;
        private RoundedPanel progressCard;
        private RoundedPanel resultsCard;

        private ScanKind selectedKind = ScanKind.Quick;
        private string customPath;
        private CancellationTokenSource cancellation;
        private bool running;
        private bool shuttingDown;
        private List<ThreatInfo> results = new List<ThreatInfo>();
        private ScanSummary lastSummary;

        public ScanPage(AppContext app) : base(app)
        {
            // The page is split into four stacked rows: a 68 px header, a 110 px mode card, a 118
            // px progress card, and the results card, which takes all remaining height.
            TableLayoutPanel layout = new TableLayoutPanel();
            layout.Dock = DockStyle.Fill;
            layout.ColumnCount = 1;
            layout.RowCount = 4;
            layout.BackColor = Theme.Bg;
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 68));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 110));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 118));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            layout.Controls.Add(Ui.PageHeader("Virus Scan", "Signature and behavior scanning with archive inspection"), 0, 0);

            modeCard = new RoundedPanel();
            modeCard.Dock = DockStyle.Fill;
            modeCard.Margin = new Padding(0, 0, 0, 14);
            modeCard.FillColor = Theme.Card;
            modeCard.BorderColor = Theme.BorderSoft;
            modeCard.Radius = 12;

            Label modeLabel = Ui.Label("SCAN TYPE", 7.75f, Theme.Muted, FontStyle.Bold);
            modeLabel.Location = new Point(20, 12);

            quickSegment = new SegmentButton("Quick scan");
            quickSegment.Size = new Size(92, 34);
            quickSegment.Location = new Point(20, 36);
            quickSegment.Active = true;
            // Each segment only calls SelectKind, which ignores clicks while a scan is running and
            // moves the Active highlight through UpdateSegments.
            quickSegment.Click += (sender, args) => { SelectKind(ScanKind.Quick); };

            fullSegment = new SegmentButton("Full scan");
            fullSegment.Size = new Size(92, 34);
            fullSegment.Location = new Point(120, 36);
            fullSegment.Click += (sender, args) => { SelectKind(ScanKind.Full); };

            customSegment = new SegmentButton("Custom folder");
            customSegment.Size = new Size(124, 34);
            customSegment.Location = new Point(220, 36);
            customSegment.Click += (sender, args) => { SelectKind(ScanKind.Custom); };

            browseButton = new FlatButton("Choose", ButtonStyle.Secondary);
            browseButton.Icon = AspisIcon.Folder;
            browseButton.Size = new Size(104, 34);
            browseButton.Location = new Point(352, 36);
            // The Choose button and the folder label start hidden and are shown by UpdateSegments
            // only while Custom is the selected kind.
            browseButton.Visible = false;
            browseButton.Click += (sender, args) => { ChooseFolder(); };

            customPathLabel = Ui.Label("No folder selected", 8.5f, Theme.Muted, FontStyle.Regular);
            customPathLabel.AutoSize = false;
            customPathLabel.AutoEllipsis = true;
            customPathLabel.Location = new Point(468, 44);
            customPathLabel.Height = 20;
            customPathLabel.Visible = false;

            startButton = new FlatButton("Start scan", ButtonStyle.Primary);
            startButton.Icon = AspisIcon.Scan;
            startButton.Size = new Size(140, 38);
            // Starts a non-silent scan, so a missing custom folder opens the folder picker instead
            // of falling back to Quick.
            startButton.Click += (sender, args) => { StartScan(selectedKind, false); };

            modeCard.Controls.Add(modeLabel);
            modeCard.Controls.Add(quickSegment);
            modeCard.Controls.Add(fullSegment);
            modeCard.Controls.Add(customSegment);
            modeCard.Controls.Add(browseButton);
            modeCard.Controls.Add(customPathLabel);
            modeCard.Controls.Add(startButton);
            // The start button stays pinned to the card's right edge, so its position and the path
            // label's width are recomputed on every resize.
            modeCard.Resize += (sender, args) => { LayoutModeCard(); };
            layout.Controls.Add(modeCard, 0, 1);

            progressCard = new RoundedPanel();
            progressCard.Dock = DockStyle.Fill;
            progressCard.Margin = new Padding(0, 0, 0, 14);
            progressCard.FillColor = Theme.Card;
            progressCard.BorderColor = Theme.BorderSoft;
            progressCard.Radius = 12;

            progressStatus = Ui.Label("Ready to scan", 10f, Theme.Text, FontStyle.Bold);
            progressStatus.Location = new Point(20, 15);
            progressCounts = Ui.Label("0 files  -  0 threats", 8.5f, Theme.Muted, FontStyle.Regular);
            progressCounts.AutoSize = false;
            progressCounts.TextAlign = ContentAlignment.MiddleRight;
            progressCounts.Location = new Point(300, 13);
            progressCounts.Height = 20;

            progressBar = new SmoothBar();
            progressBar.Location = new Point(20, 44);
            progressBar.Height = 8;

            currentLabel = Ui.Label("Choose a scan type and start when ready.", 8.5f, Theme.Muted, FontStyle.Regular);
            currentLabel.AutoSize = false;
            currentLabel.AutoEllipsis = true;
            currentLabel.Location = new Point(20, 62);
            currentLabel.Height = 20;

            cancelButton = new FlatButton("Stop", ButtonStyle.Ghost);
            cancelButton.Size = new Size(94, 32);
            cancelButton.Visible = false;
            cancelButton.Click += (sender, args) => { CancelScan(); };

            progressCard.Controls.Add(progressStatus);
            progressCard.Controls.Add(progressCounts);
            progressCard.Controls.Add(progressBar);
            progressCard.Controls.Add(currentLabel);
            progressCard.Controls.Add(cancelButton);
            progressCard.Resize += (sender, args) =>
            {
                // Worked example for a card 800 px wide: counts label is 480 wide at x 300, bar is
                // 760 wide, current-path label is 650 wide, and Stop sits at x 686. The Math.Max
                // floors keep the widths positive on very narrow cards.
                progressCounts.Width = Math.Max(80, progressCard.Width - 320);
                progressCounts.Location = new Point(Math.Max(120, progressCard.Width - 20 - progressCounts.Width), 13);
                progressBar.Width = Math.Max(60, progressCard.Width - 40);
                currentLabel.Width = Math.Max(80, progressCard.Width - 150);
                cancelButton.Location = new Point(progressCard.Width - 20 - cancelButton.Width, 56);
            };
            layout.Controls.Add(progressCard, 0, 2);

            resultsCard = new RoundedPanel();
            resultsCard.Dock = DockStyle.Fill;
            resultsCard.Margin = new Padding(0);
            resultsCard.FillColor = Theme.Card;
            resultsCard.BorderColor = Theme.BorderSoft;
            resultsCard.Radius = 12;

            resultsTitle = Ui.Label("Scan results", 10.5f, Theme.Text, FontStyle.Bold);
            resultsTitle.Location = new Point(20, 16);

            resultsSubtitle = Ui.Label("No scan has been run yet", 8.25f, Theme.Muted, FontStyle.Regular);
            resultsSubtitle.Location = new Point(21, 38);

            quarantineAllButton = new FlatButton("Quarantine all", ButtonStyle.Soft);
            quarantineAllButton.Icon = AspisIcon.Shield;
            quarantineAllButton.Size = new Size(138, 34);
            quarantineAllButton.Visible = false;
            quarantineAllButton.Click += (sender, args) => { QuarantineAll(); };

            resultsScroll = new FlowLayoutPanel();
            resultsScroll.FlowDirection = FlowDirection.TopDown;
            resultsScroll.WrapContents = false;
            resultsScroll.AutoScroll = true;
            resultsScroll.BackColor = Theme.Card;
            resultsScroll.Padding = new Padding(0, 2, 0, 2);
            resultsScroll.Location = new Point(18, 62);
            resultsScroll.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            resultsScroll.Size = new Size(400, 200);
            // Row widths depend on whether the vertical scrollbar is showing, so they are
            // recomputed whenever the client area changes.
            resultsScroll.ClientSizeChanged += (sender, args) => { ResizeResultRows(); };
            Theme.DarkenScrollbars(resultsScroll);

            // The empty state sits at the same location and size as resultsScroll. The two are
            // toggled with Visible and BringToFront, so only one shows at a time.
            emptyState = new EmptyState();
            emptyState.Location = new Point(18, 62);
            emptyState.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            emptyState.SetContent("Ready to scan", "Quick scan checks the locations malware usually uses. Full scan checks every drive.", AspisIcon.ShieldCheck);

            resultsCard.Controls.Add(resultsTitle);
            resultsCard.Controls.Add(resultsSubtitle);
            resultsCard.Controls.Add(quarantineAllButton);
            resultsCard.Controls.Add(resultsScroll);
            resultsCard.Controls.Add(emptyState);
            resultsCard.Resize += (sender, args) => { LayoutResultsCard(); };
            layout.Controls.Add(resultsCard, 0, 3);

            Controls.Add(layout);

            // The list starts hidden so the empty state is shown. The layout calls then size
            // everything for the initial card sizes, and the header shows the "no scan yet" text.
            resultsScroll.Visible = false;
            LayoutModeCard();
            LayoutResultsCard();
            RefreshResultsHeader();
        }

        /// <summary>
        /// True from the moment StartScanAsync sets running until the scan's result or exception is
        /// handled.
        /// </summary>
        public bool IsRunning
        {
            get { return running; }
        }

        /// <summary>
        /// The silent flag marks scans started without the user present. For those, a Custom
        /// request with no folder is downgraded to Quick, no dialog is opened, and the Stop button
        /// stays hidden. Interactive Custom requests open the picker, and the call is abandoned if
        /// no folder is chosen. Calls made while a scan is running are ignored.
        /// </summary>
        public void StartScan(ScanKind kind, bool silent)
        {
            if (running) return;
            if (kind == ScanKind.Custom && string.IsNullOrEmpty(customPath))
            {
                if (silent)
                {
                    kind = ScanKind.Quick;
                }
                else
                {
                    ChooseFolder();
                    if (string.IsNullOrEmpty(customPath)) return;
                }
            }
            selectedKind = kind;
            UpdateSegments();
            StartScanAsync(kind, silent);
        }

        /// <summary>
        /// Sets shuttingDown first so that any continuation or progress callback still pending
        /// skips its UI updates, then asks the running scan, if any, to stop. Exceptions from
        /// Cancel are swallowed.
        /// </summary>
        public override void Shutdown()
        {
            shuttingDown = true;
            if (cancellation != null)
            {
                try { cancellation.Cancel(); } catch { }
            }
        }

        /// <summary>
        /// An async void method, so every failure must be handled inside the try blocks below. The
        /// code before the await runs on the UI thread, and the continuation resumes there through
        /// the WinForms synchronization context, which is why controls can be updated directly
        /// afterwards.
        /// </summary>
        private async void StartScanAsync(ScanKind kind, bool silent)
        {
            // Settings is read before the scan starts. Its AutoQuarantine flag is consulted only
            // after the scan ends, and only for silent scans.
            Settings settings = SettingsStore.Current;
            ScanOptions options = ScanOptions.FromSettings();
            if (kind == ScanKind.Custom && string.IsNullOrEmpty(customPath)) return;

            running = true;
            lastSummary = null;
            results.Clear();
            // Each old row is removed and then disposed. Removing a control from Controls does not
            // dispose it, so this loop frees the old ThreatRow controls.
            while (resultsScroll.Controls.Count > 0)
            {
                Control control = resultsScroll.Controls[0];
                resultsScroll.Controls.RemoveAt(0);
                control.Dispose();
            }
            resultsScroll.Visible = false;
            emptyState.Visible = true;
            emptyState.SetContent("Scanning your PC", "Results will appear here as soon as the scan finishes.", AspisIcon.Scan);
            emptyState.BringToFront();
            quarantineAllButton.Visible = false;
            resultsTitle.Text = "Scan results";
            resultsSubtitle.Text = "Scanning ...";

            progressStatus.Text = "Scanning";
            progressStatus.ForeColor = Theme.Text;
            progressCounts.Text = "0 files  -  0 threats";
            currentLabel.Text = "Preparing scan targets ...";
            progressBar.Marquee = true;
            // The scan controls stay disabled until one of the three completion paths below turns
            // them back on.
            cancelButton.Visible = !silent;
            cancelButton.Enabled = true;
            startButton.Enabled = false;
            quickSegment.Enabled = false;
            fullSegment.Enabled = false;
            customSegment.Enabled = false;
            browseButton.Enabled = false;

            cancellation = new CancellationTokenSource();
            // Progress<T> captures the synchronization context current at construction, the UI
            // thread here, so OnProgress runs on the UI thread even though ScanEngine reports from
            // a worker.
            Progress<ScanProgress> progress = new Progress<ScanProgress>(OnProgress);

            // Only Custom scans pass a path. For Quick and Full, the list is passed empty along
            // with the kind.
            List<string> scanTargets = new List<string>();
            if (kind == ScanKind.Custom)
            {
                scanTargets.Add(customPath);
            }

            try
            {
                ScanSummary summary = await Task.Run(() => ScanEngine.Run(kind, scanTargets, options, progress, cancellation.Token));
                // If the page was disposed or is shutting down while the scan ran, this returns
                // before touching any control.
                if (IsDisposed || Disposing || shuttingDown) return;

                lastSummary = summary;
                running = false;

                progressBar.Marquee = false;
                // A stopped scan leaves the bar at 0 and a finished one fills it to 100, replacing
                // the marquee animation.
                progressBar.Value = summary.Cancelled ? 0 : 100;
                cancelButton.Visible = false;
                startButton.Enabled = true;
                quickSegment.Enabled = true;
                fullSegment.Enabled = true;
                customSegment.Enabled = true;
                browseButton.Enabled = true;

                int threatCount = summary.Threats.Count;
                progressStatus.Text = summary.Cancelled ? "Scan stopped" : "Scan complete";
                progressStatus.ForeColor = summary.Cancelled ? Theme.Warning : Theme.Success;
                // Worked example: 1 file, 2 threats and a 3.456 s duration give "1 file  -  2
                // threats  -  3.5s". File counts use group separators, such as 12,345 under an
                // en-US culture.
                progressCounts.Text = summary.FilesScanned.ToString("#,##0") + (summary.FilesScanned == 1 ? " file  -  " : " files  -  ")
                    + threatCount + (threatCount == 1 ? " threat  -  " : " threats  -  ") + summary.Duration.TotalSeconds.ToString("0.0") + "s";
                currentLabel.Text = summary.Cancelled ? "The scan was stopped before it finished." : "Scan finished. Review the results below.";

                // Only silent scans with the AutoQuarantine setting and at least one threat try to
                // quarantine before the rows are built.
                if (silent && settings.AutoQuarantine && threatCount > 0)
                {
                    await AutoQuarantineAsync(summary.Threats);
                }

                resultsScroll.Visible = true;
                emptyState.Visible = false;
                resultsScroll.BringToFront();
                // AddResultRows rebuilds results from summary.Threats, keeping only threats whose
                // Quarantined flag is false. If the list ends up empty, the block below switches
                // back to the empty state.
                AddResultRows(summary.Threats);
                RefreshResultsHeader();

                // With no rows, the message depends on the outcome. A stopped scan says so.
                // Threats found with none listed means every threat was flagged as quarantined.
                // Otherwise the scan was clean.
                if (results.Count == 0)
                {
                    resultsScroll.Visible = false;
                    emptyState.Visible = true;
                    emptyState.BringToFront();
                    if (summary.Cancelled)
                    {
                        emptyState.SetContent("Scan stopped", summary.FilesScanned.ToString("#,##0") + " files were checked before the scan stopped.", AspisIcon.Warning);
                    }
                    else if (threatCount > 0)
                    {
                        emptyState.SetContent("Threats quarantined", "Detected items are isolated in the encrypted quarantine vault.", AspisIcon.ShieldCheck);
                    }
                    else
                    {
                        emptyState.SetContent("No threats found", summary.FilesScanned.ToString("#,##0") + " files checked in " + summary.Duration.TotalSeconds.ToString("0.0") + " seconds. Your PC looks clean.", AspisIcon.ShieldCheck);
                    }
                }
                else
                {
                    // The layout pass runs first so the scrollbar state that ResizeResultRows
                    // reads matches the rows just added.
                    resultsScroll.PerformLayout();
                    ResizeResultRows();
                    resultsScroll.Invalidate(true);
                    resultsCard.Invalidate(true);
                }

                // Silent scans report through a tray balloon because no one is watching the page.
                if (silent)
                {
                    if (summary.Threats.Count == 0)
                    {
                        App.ShowBalloon("Scheduled scan complete", "No threats found in " + summary.FilesScanned.ToString("#,##0") + " files.", ToolTipIcon.Info);
                    }
                    else
                    {
                        // needsAttention is the number of listed rows, meaning threats not flagged
                        // as quarantined. For example, 3 threats with 1 listed give "3 threat(s)
                        // found, 1 need attention." with a warning icon. With 0 listed, the text
                        // ends with "and quarantined." and uses the info icon.
                        int needsAttention = results.Count;
                        App.ShowBalloon("Scheduled scan", summary.Threats.Count + " threat(s) found" + (needsAttention > 0 ? ", " + needsAttention + " need attention." : " and quarantined."), needsAttention > 0 ? ToolTipIcon.Warning : ToolTipIcon.Info);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                running = false;
                if (!IsDisposed && !Disposing && !shuttingDown)
                {
                    progressBar.Marquee = false;
                    FinishCancelledUi();
                }
            }
            catch (Exception exception)
            {
                // The failure is always logged, but controls are touched only when the page is
                // still alive. The error goes to a modal dialog if the page is visible, and to a
                // tray balloon otherwise.
                running = false;
                Log.Error("Scan failed", exception);
                if (!IsDisposed && !Disposing && !shuttingDown)
                {
                    progressBar.Marquee = false;
                    progressStatus.Text = "Scan failed";
                    progressStatus.ForeColor = Theme.Danger;
                    currentLabel.Text = exception.Message;
                    resultsSubtitle.Text = "The scan failed";
                    emptyState.SetContent("Scan failed", exception.Message, AspisIcon.Warning);
                    startButton.Enabled = true;
                    quickSegment.Enabled = true;
                    fullSegment.Enabled = true;
                    customSegment.Enabled = true;
                    browseButton.Enabled = true;
                    cancelButton.Visible = false;
                    if (Visible)
                    {
                        Dialogs.Error(FindForm(), "Scan failed", exception.Message);
                    }
                    else
                    {
                        App.ShowBalloon("Scan failed", exception.Message, ToolTipIcon.Error);
                    }
                }
            }
        }

        /// <summary>
        /// Restores the idle state after a stop reported by exception. The counts and current-path
        /// labels keep their last progress values.
        /// </summary>
        private void FinishCancelledUi()
        {
            cancelButton.Visible = false;
            progressBar.Value = 0;
            progressStatus.Text = "Scan stopped";
            progressStatus.ForeColor = Theme.Warning;
            resultsSubtitle.Text = "The scan was stopped";
            emptyState.SetContent("Scan stopped", "The scan was stopped before it finished.", AspisIcon.Warning);
            startButton.Enabled = true;
            quickSegment.Enabled = true;
            fullSegment.Enabled = true;
            customSegment.Enabled = true;
            browseButton.Enabled = true;
        }

        /// <summary>
        /// Progress reports can still arrive after disposal or before the handle exists, so those
        /// are dropped. The catch covers a control disposed between the check and the update.
        /// </summary>
        private void OnProgress(ScanProgress progress)
        {
            if (IsDisposed || Disposing || shuttingDown || !IsHandleCreated) return;
            try
            {
                progressStatus.Text = progress.Phase == "Preparing" ? "Preparing scan" : "Scanning";
                // Elapsed time is shown as whole minutes plus two-digit seconds. For example, 125
                // s shows as "2:05" and 3725 s as "62:05", because minutes are not wrapped into
                // hours.
                progressCounts.Text = progress.FilesScanned.ToString("#,##0") + (progress.FilesScanned == 1 ? " file  -  " : " files  -  ")
                    + progress.ThreatsFound + (progress.ThreatsFound == 1 ? " threat  -  " : " threats  -  ")
                    + (int)progress.Elapsed.TotalMinutes + progress.Elapsed.ToString(@"\:ss");
                currentLabel.Text = string.IsNullOrEmpty(progress.CurrentPath) ? "Preparing scan targets ..." : progress.CurrentPath;
            }
            catch (ObjectDisposedException) { }
        }

        /// <summary>
        /// Quarantines each threat one by one on a worker thread and keeps the ones whose outcome
        /// is not Ok. Those failures replace the contents of results and are logged as a warning.
        /// The caller then calls AddResultRows, which rebuilds results from the summary.
        /// </summary>
        private async Task AutoQuarantineAsync(List<ThreatInfo> threats)
        {
            List<ThreatInfo> remaining = await Task.Run(() =>
            {
                List<ThreatInfo> leftover = new List<ThreatInfo>();
                for (int i = 0; i < threats.Count; i++)
                {
                    QuarantineOutcome outcome = QuarantineHelper.Run(threats[i]);
                    if (!outcome.Ok) leftover.Add(threats[i]);
                }
                return leftover;
            });
            if (remaining.Count == 0)
            {
                results.Clear();
            }
            else
            {
                results.Clear();
                results.AddRange(remaining);
                Log.Warn("Scheduled scan could not quarantine " + remaining.Count + " threat(s)");
            }
        }

        /// <summary>
        /// Rebuilds results from threats, skipping any already flagged as quarantined, and adds one
        /// ThreatRow per kept threat. Each row's buttons are wired to the quarantine, delete and
        /// ignore handlers. The caller must have emptied resultsScroll first, or old rows stay
        /// alongside the new ones.
        /// </summary>
        private void AddResultRows(List<ThreatInfo> threats)
        {
            results.Clear();
            for (int i = 0; i < threats.Count; i++)
            {
                ThreatInfo threat = threats[i];
                if (threat.Quarantined) continue;
                results.Add(threat);

                ThreatRow row = new ThreatRow(threat);
                row.Tag = threat;
                row.QuarantineClicked += (sender) => { QuarantineThreat(sender); };
                row.DeleteClicked += (sender) => { DeleteThreat(sender); };
                row.IgnoreClicked += (sender) => { IgnoreThreat(sender); };
                resultsScroll.Controls.Add(row);
            }
            ResizeResultRows();
        }

        /// <summary>
        /// Rows fill the list's width minus 22 px when the vertical scrollbar shows, or 2 px when
        /// it does not, with a 120 px floor. For example, a 400 px client width gives 378 or 398
        /// px.
        /// </summary>
        private void ResizeResultRows()
        {
            int availableWidth = resultsScroll.ClientSize.Width - (resultsScroll.VerticalScroll.Visible ? 22 : 2);
            if (availableWidth < 120) availableWidth = 120;
            for (int i = 0; i < resultsScroll.Controls.Count; i++)
            {
                ThreatRow row = resultsScroll.Controls[i] as ThreatRow;
                if (row != null) row.Width = availableWidth;
            }
        }

        /// <summary>
        /// While a scan runs, the header shows a fixed message. Otherwise the subtitle depends on
        /// the listed count and lastSummary: for example, 2 rows give "2 items need attention".
        /// Zero rows distinguish a stopped scan, resolved threats and a clean scan. Quarantine all
        /// is shown only when at least one row is listed.
        /// </summary>
        private void RefreshResultsHeader()
        {
            if (running)
            {
                resultsTitle.Text = "Scanning";
                resultsSubtitle.Text = "Results appear when the scan completes";
                quarantineAllButton.Visible = false;
                return;
            }

            int actionableCount = results.Count;
            resultsTitle.Text = actionableCount > 0 ? "Threats found" : "Scan results";
            if (lastSummary == null)
            {
                resultsSubtitle.Text = "No scan has been run yet";
            }
            else if (actionableCount > 0)
            {
                resultsSubtitle.Text = actionableCount + (actionableCount == 1 ? " item needs attention" : " items need attention");
            }
            else
            {
                resultsSubtitle.Text = lastSummary.Cancelled ? "The scan was stopped" : lastSummary.Threats.Count > 0 ? "All detected items have been resolved" : "No threats detected";
            }
            quarantineAllButton.Visible = actionableCount > 0;
        }

        /// <summary>
        /// The row is marked busy while QuarantineHelper runs on a worker thread. On failure, the
        /// row is restored and the error shown. On success, the row and its entry in results are
        /// removed.
        /// </summary>
        private async void QuarantineThreat(ThreatRow row)
        {
            row.SetBusy(true);
            QuarantineOutcome outcome = await Task.Run(() => QuarantineHelper.Run(row.Threat));
            if (IsDisposed) return;
            if (!outcome.Ok)
            {
                row.SetBusy(false);
                Dialogs.Error(FindForm(), "Quarantine failed", outcome.Error);
                return;
            }
            RemoveRow(row);
        }

        private void DeleteThreat(ThreatRow row)
        {
            // A threat found inside an archive carries a ContainerPath, and then the whole
            // container file is deleted rather than the inner entry, as the confirmation text
            // warns.
            string pathToDelete = string.IsNullOrEmpty(row.Threat.ContainerPath) ? row.Threat.Path : row.Threat.ContainerPath;
            string prompt = row.Threat.InsideArchive
                ? ("This permanently deletes the entire archive that contains the threat:\n\n" + pathToDelete)
                : ("This permanently deletes the file:\n\n" + pathToDelete);
            if (!Dialogs.Confirm(FindForm(), "Delete file", prompt, "Delete", true)) return;
            try
            {
                if (File.Exists(pathToDelete))
                {
                    // Attributes are reset to Normal first because File.Delete fails on read-only
                    // files.
                    File.SetAttributes(pathToDelete, FileAttributes.Normal);
                    File.Delete(pathToDelete);
                }
                // A file that no longer exists is not an error. The row is still removed as
                // handled.
                Log.Info("Deleted threat file " + pathToDelete);
                RemoveRow(row);
            }
            catch (Exception exception)
            {
                Dialogs.Error(FindForm(), "Delete failed", exception.Message);
            }
        }

        /// <summary>
        /// Ignoring only logs the decision and drops the row. The file on disk is left as is.
        /// </summary>
        private void IgnoreThreat(ThreatRow row)
        {
            Log.Info("Threat ignored by user: " + row.Threat.Name + " at " + row.Threat.Path);
            RemoveRow(row);
        }

        /// <summary>
        /// Keeps results and the rows in step by removing the threat and its row together and
        /// disposing the row. When the last row goes, the "Threats handled" empty state replaces
        /// the list.
        /// </summary>
        private void RemoveRow(ThreatRow row)
        {
            results.Remove(row.Threat);
            resultsScroll.Controls.Remove(row);
            row.Dispose();
            ResizeResultRows();
            RefreshResultsHeader();
            if (results.Count == 0)
            {
                resultsScroll.Visible = false;
                emptyState.Visible = true;
                emptyState.SetContent("Threats handled", "All detected items have been resolved.", AspisIcon.ShieldCheck);
                emptyState.BringToFront();
            }
        }

        /// <summary>
        /// Quarantines every listed threat on a worker thread, then rebuilds the list from the
        /// failures. For example, 5 listed with 2 failing leaves 2 rows and an error dialog naming
        /// 2 items.
        /// </summary>
        private async void QuarantineAll()
        {
            if (results.Count == 0) return;
            if (!Dialogs.Confirm(FindForm(), "Quarantine all", "Move all " + results.Count + " detected item(s) into the encrypted quarantine vault?", "Quarantine", false)) return;

            // The worker iterates a copy, so the UI thread can change results without affecting
            // the loop.
            List<ThreatInfo> snapshot = new List<ThreatInfo>(results);
            quarantineAllButton.Enabled = false;
            List<ThreatInfo> failed = await Task.Run(() =>
            {
                List<ThreatInfo> leftover = new List<ThreatInfo>();
                for (int i = 0; i < snapshot.Count; i++)
                {
                    QuarantineOutcome outcome = QuarantineHelper.Run(snapshot[i]);
                    if (!outcome.Ok) leftover.Add(snapshot[i]);
                }
                return leftover;
            });
            if (IsDisposed) return;
            quarantineAllButton.Enabled = true;

            // All rows are disposed and rebuilt, rather than removing the successes, so the list
            // exactly matches the failed set.
            while (resultsScroll.Controls.Count > 0)
            {
                Control control = resultsScroll.Controls[0];
                resultsScroll.Controls.RemoveAt(0);
                control.Dispose();
            }
            results.Clear();
            AddResultRows(failed);
            RefreshResultsHeader();

            if (results.Count == 0)
            {
                resultsScroll.Visible = false;
                emptyState.Visible = true;
                emptyState.SetContent("Threats quarantined", "Detected items are isolated in the encrypted quarantine vault.", AspisIcon.ShieldCheck);
                emptyState.BringToFront();
            }
            else
            {
                resultsScroll.Visible = true;
                emptyState.Visible = false;
                resultsScroll.BringToFront();
                resultsScroll.PerformLayout();
                ResizeResultRows();
            }

            if (failed.Count > 0)
            {
                Dialogs.Error(FindForm(), "Quarantine incomplete", failed.Count + " item(s) could not be quarantined and remain in the list.");
            }
        }

        /// <summary>
        /// Ignored while a scan runs. Choosing Custom with no folder opens the picker. If the
        /// picker is dismissed, Custom stays selected and the label reads "No folder selected".
        /// </summary>
        private void SelectKind(ScanKind kind)
        {
            if (running) return;
            selectedKind = kind;
            UpdateSegments();
            if (kind == ScanKind.Custom && string.IsNullOrEmpty(customPath)) ChooseFolder();
        }

        /// <summary>
        /// Exactly one segment is active, matching selectedKind. The path label is refreshed and
        /// the card re-laid out because its visible controls change.
        /// </summary>
        private void UpdateSegments()
        {
            quickSegment.Active = selectedKind == ScanKind.Quick;
            fullSegment.Active = selectedKind == ScanKind.Full;
            customSegment.Active = selectedKind == ScanKind.Custom;
            bool custom = selectedKind == ScanKind.Custom;
            browseButton.Visible = custom;
            customPathLabel.Visible = custom;
            customPathLabel.Text = string.IsNullOrEmpty(customPath) ? "No folder selected" : customPath;
            LayoutModeCard();
        }

        /// <summary>
        /// On OK, stores the folder and forces the Custom kind. On Cancel, returns with customPath
        /// and the selection unchanged, so an earlier folder is kept.
        /// </summary>
        private void ChooseFolder()
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                dialog.Description = "Choose a folder to scan";
                dialog.ShowNewFolderButton = false;
                if (dialog.ShowDialog(FindForm()) != DialogResult.OK) return;
                customPath = dialog.SelectedPath;
                selectedKind = ScanKind.Custom;
                UpdateSegments();
            }
        }

        /// <summary>
        /// Pins the start button 20 px from the right edge and stretches the path label from x 468
        /// to 16 px before it, with an 80 px minimum. For example, a 900 px card puts the button at
        /// x 740 and makes the label 256 px wide.
        /// </summary>
        private void LayoutModeCard()
        {
            if (modeCard == null) return;
            startButton.Location = new Point(modeCard.Width - 20 - startButton.Width, 34);
            int labelLeft = 468;
            int labelRight = Math.Max(labelLeft + 80, startButton.Left - 16);
            customPathLabel.Location = new Point(labelLeft, 44);
            customPathLabel.Width = labelRight - labelLeft;
        }

        private void LayoutResultsCard()
        {
            // Worked example for an 800 by 400 card: Quarantine all sits at x 642, and the list
            // and empty state are both 764 by 322. The list starts at y 62 and leaves a 16 px
            // bottom margin.
            if (resultsCard == null) return;
            quarantineAllButton.Location = new Point(resultsCard.Width - 20 - quarantineAllButton.Width, 18);
            int width = Math.Max(100, resultsCard.Width - 36);
            int height = Math.Max(60, resultsCard.Height - 62 - 16);
            resultsScroll.Size = new Size(width, height);
            emptyState.Size = new Size(width, height);
            ResizeResultRows();
        }

        /// <summary>
        /// Only requests the stop. The button is disabled so it can't be pressed twice, and the
        /// final stopped state is shown once StartScanAsync's await returns. Before the first scan
        /// there is no source, so this does nothing.
        /// </summary>
        private void CancelScan()
        {
            if (cancellation == null) return;
            cancelButton.Enabled = false;
            progressStatus.Text = "Stopping";
            try { cancellation.Cancel(); } catch { }
        }
    }
}
