/*
 * Shows a cleaner page that lists cleanup categories with checkboxes, analyzes how much
 * reclaimable data each holds and deletes the ticked ones. Analysis and cleaning run on a
 * background task through CleanerEngine and share one busy flag and one cancellation source, so
 * only one operation runs at a time and the Stop button cancels whichever is running. The tick
 * state is saved to settings on every change and restored when the rows are built. A finished
 * clean resets the analysis timestamp and starts a fresh analysis right away, so the totals show
 * what is left afterwards.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing;
using AspisGuard.Core;

namespace AspisGuard.UI.Pages
{
    public class CleanerPage : PageBase
    {
        private readonly Label totalLabel;
        private readonly Label summaryLabel;
        private readonly Label statsLabel;
        private readonly FlatButton analyzeButton;
        private readonly FlatButton cleanButton;
        private readonly FlatButton cancelButton;
        private readonly FlatButton selectAllButton;
        private readonly FlatButton selectNoneButton;
        private readonly SmoothBar activityBar;
        private readonly FlowLayoutPanel categoriesScroll;
        private RoundedPanel summaryCard;
        private RoundedPanel categoriesCard;
        /// <summary>
        /// One row per category, added in the same order as categories; ApplyResults, UpdateTotal
        /// and the selection code all walk this list.
        /// </summary>
        private readonly List<CleanerRow> rows = new List<CleanerRow>();
        private readonly List<CleanerCategory> categories;
        /// <summary>
        /// Guards BeginAnalyze and CleanSelected against overlapping runs; UpdateTotal also reads
        /// it to leave status text alone while an operation owns the summary line.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Replaced at the start of each analysis or clean, so Stop and Shutdown cancel only the
        /// most recent operation.
        /// </summary>
        private CancellationTokenSource cancellation;
        /// <summary>
        /// MinValue means no analysis has finished yet, or a clean has just made the results stale;
        /// OnActivated treats it as due for a rerun.
        /// </summary>
        private DateTime lastAnalyze = DateTime.MinValue;

        public CleanerPage(AppContext app) : base(app)
        {
            categories = CleanerEngine.GetCategories();

            var mainTable = new TableLayoutPanel();
            mainTable.Dock = DockStyle.Fill;
            mainTable.ColumnCount = 1;
            mainTable.RowCount = 3;
            mainTable.BackColor = Theme.Bg;
            // Three rows: a fixed header, a fixed summary card, and a category list that takes all
            // remaining height.
            mainTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 68f));
            mainTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 132f));
            mainTable.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            mainTable.Controls.Add(Ui.PageHeader("PC Cleaner", "Remove temporary files, caches and other reclaimable data"), 0, 0);

            summaryCard = new RoundedPanel();
            summaryCard.Dock = DockStyle.Fill;
            summaryCard.Margin = new Padding(0, 0, 0, 14);
            summaryCard.FillColor = Theme.Card;
            summaryCard.BorderColor = Theme.BorderSoft;
            summaryCard.Radius = 12;

            Label totalCaption = Ui.Label("JUNK FOUND", 7.75f, Theme.Muted, FontStyle.Bold);
            totalCaption.Location = new Point(20, 13);

            totalLabel = Ui.Label("0 B", 23f, Theme.Text, FontStyle.Bold);
            totalLabel.Location = new Point(18, 26);

            summaryLabel = Ui.Label("Analyzing categories ...", 8.5f, Theme.TextSoft, FontStyle.Regular);
            summaryLabel.AutoSize = false;
            summaryLabel.Height = 17;
            summaryLabel.AutoEllipsis = true;
            summaryLabel.Location = new Point(20, 68);

            statsLabel = Ui.Label("Cleaned all time: " + SystemInfo.FormatBytes(StatsStore.Current.JunkCleanedBytes), 8f, Theme.Muted, FontStyle.Regular);
            statsLabel.AutoSize = false;
            statsLabel.Height = 16;
            statsLabel.Location = new Point(20, 87);

            cleanButton = new FlatButton("Clean selected", ButtonStyle.Primary);
            cleanButton.Icon = AspisIcon.Sparkle;
            cleanButton.Size = new Size(150, 38);
            cleanButton.Location = new Point(500, 30);
            cleanButton.Click += delegate { CleanSelected(); };

            analyzeButton = new FlatButton("Analyze", ButtonStyle.Secondary);
            analyzeButton.Icon = AspisIcon.Scan;
            analyzeButton.Size = new Size(112, 38);
            analyzeButton.Location = new Point(376, 30);
            analyzeButton.Click += delegate { BeginAnalyze(); };

            cancelButton = new FlatButton("Stop", ButtonStyle.Ghost);
            cancelButton.Size = new Size(82, 38);
            cancelButton.Location = new Point(282, 30);
            cancelButton.Visible = false;
            // Exceptions from Cancel are swallowed so a Stop click can never raise out of the
            // event handler.
            cancelButton.Click += delegate
            {
                if (cancellation != null) { try { cancellation.Cancel(); } catch { } }
            };

            activityBar = new SmoothBar();
            activityBar.Location = new Point(20, 110);
            activityBar.Height = 4;
            activityBar.Value = 0;
            activityBar.Visible = false;

            summaryCard.Controls.Add(totalCaption);
            summaryCard.Controls.Add(totalLabel);
            summaryCard.Controls.Add(summaryLabel);
            summaryCard.Controls.Add(statsLabel);
            summaryCard.Controls.Add(cleanButton);
            summaryCard.Controls.Add(analyzeButton);
            summaryCard.Controls.Add(cancelButton);
            summaryCard.Controls.Add(activityBar);
            // Buttons are laid out right to left from the card's right edge with a 20 px margin
            // and 10 px gaps. For a card 800 wide, Clean goes to x=630, Analyze to 508 and Stop to
            // 416, and both text labels become 478 wide so they end before the buttons.
            summaryCard.Resize += delegate
            {
                cleanButton.Location = new Point(summaryCard.Width - 20 - cleanButton.Width, 34);
                analyzeButton.Location = new Point(cleanButton.Left - 10 - analyzeButton.Width, 34);
                cancelButton.Location = new Point(analyzeButton.Left - 10 - cancelButton.Width, 34);
                activityBar.Width = Math.Max(60, summaryCard.Width - 40);
                summaryLabel.Width = Math.Max(120, analyzeButton.Left - 30);
                statsLabel.Width = Math.Max(120, analyzeButton.Left - 30);
            };

            mainTable.Controls.Add(summaryCard, 0, 1);

            categoriesCard = new RoundedPanel();
            categoriesCard.Dock = DockStyle.Fill;
            categoriesCard.Margin = new Padding(0);
            categoriesCard.FillColor = Theme.Card;
            categoriesCard.BorderColor = Theme.BorderSoft;
            categoriesCard.Radius = 12;

            Label selectionHeading = Ui.Label("Cleanup categories", 10.5f, Theme.Text, FontStyle.Bold);
            selectionHeading.Location = new Point(20, 16);
            Label selectionSub = Ui.Label("Tick the areas you want to clean. Locked files are skipped automatically.", 8.25f, Theme.Muted, FontStyle.Regular);
            selectionSub.Location = new Point(21, 38);

            selectAllButton = new FlatButton("Select all", ButtonStyle.Link);
            selectAllButton.Size = new Size(80, 26);
            selectAllButton.Font = Theme.GetFont(8.25f, FontStyle.Bold);
            selectAllButton.Click += delegate { SetAll(true); };
            selectNoneButton = new FlatButton("Clear", ButtonStyle.Link);
            selectNoneButton.Size = new Size(58, 26);
            selectNoneButton.Font = Theme.GetFont(8.25f, FontStyle.Bold);
            selectNoneButton.Click += delegate { SetAll(false); };

            categoriesScroll = new FlowLayoutPanel();
            categoriesScroll.FlowDirection = FlowDirection.TopDown;
            categoriesScroll.WrapContents = false;
            categoriesScroll.AutoScroll = true;
            categoriesScroll.BackColor = Theme.Card;
            categoriesScroll.Location = new Point(18, 62);
            categoriesScroll.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            categoriesScroll.Size = new Size(500, 200);
            categoriesScroll.ClientSizeChanged += delegate { ResizeRows(); };
            Theme.DarkenScrollbars(categoriesScroll);

            categoriesCard.Controls.Add(selectionHeading);
            categoriesCard.Controls.Add(selectionSub);
            categoriesCard.Controls.Add(selectAllButton);
            categoriesCard.Controls.Add(selectNoneButton);
            categoriesCard.Controls.Add(categoriesScroll);
            // The list starts 62 px from the card top and keeps 14 px free at the bottom; the
            // minimums keep the list usable when the card is very small.
            categoriesCard.Resize += delegate
            {
                selectNoneButton.Location = new Point(categoriesCard.Width - 20 - selectNoneButton.Width, 18);
                selectAllButton.Location = new Point(selectNoneButton.Left - 8 - selectAllButton.Width, 18);
                int newWidth = Math.Max(100, categoriesCard.Width - 36);
                int newHeight = Math.Max(60, categoriesCard.Height - 62 - 14);
                categoriesScroll.Size = new Size(newWidth, newHeight);
                ResizeRows();
            };
            mainTable.Controls.Add(categoriesCard, 0, 2);

            Controls.Add(mainTable);
            BuildRows();
            UpdateTotal();
        }

        public override void OnActivated()
        {
            // Refreshed on every activation because a clean elsewhere may have changed the stored
            // total.
            statsLabel.Text = "Cleaned all time: " + SystemInfo.FormatBytes(StatsStore.Current.JunkCleanedBytes);
            // Reanalyzes on first show, or once more than five minutes have passed since the last
            // completed analysis, unless an operation is already running.
            if (!busy && (lastAnalyze == DateTime.MinValue || (DateTime.UtcNow - lastAnalyze).TotalMinutes > 5))
                BeginAnalyze();
        }

        public override void Shutdown()
        {
            if (cancellation != null)
                try { cancellation.Cancel(); } catch { }
        }

        /// <summary>
        /// Public entry point that ignores requests while busy; AnalyzeAsync itself has no such
        /// guard.
        /// </summary>
        public void BeginAnalyze()
        {
            if (busy) return;
            AnalyzeAsync();
        }

        private void BuildRows()
        {
            // Before any selection has been saved, the engine's default ids decide which rows
            // start ticked. Once a saved selection exists it wins, even if it is empty. Ids are
            // matched case-insensitively.
            Settings settings = SettingsStore.Current;
            HashSet<string> selectedSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (settings.CleanSelectionInitialized)
                foreach (string id in settings.CleanSelectedIds)
                    selectedSet.Add(id);
            else
                foreach (string id in CleanerEngine.DefaultSelectedIds())
                    selectedSet.Add(id);

            for (int i = 0; i < categories.Count; i++)
            {
                CleanerRow row = new CleanerRow(categories[i], selectedSet.Contains(categories[i].Id));
                // Each tick change persists the whole selection immediately.
                row.CheckedChanged += delegate { SaveSelection(); };
                rows.Add(row);
                categoriesScroll.Controls.Add(row);
            }
            ResizeRows();
        }

        private void SaveSelection()
        {
            // The saved list is rebuilt from every checked row rather than patched, so it always
            // mirrors the current tick state.
            List<string> ids = new List<string>();
            for (int i = 0; i < rows.Count; i++)
                if (rows[i].Checked) ids.Add(rows[i].Category.Id);
            Settings settings = SettingsStore.Current;
            settings.CleanSelectedIds = ids;
            settings.CleanSelectionInitialized = true;
            SettingsStore.Save();
            UpdateTotal();
        }

        /// <summary>
        /// Sets every row first, then persists and retotals once for the whole batch.
        /// </summary>
        private void SetAll(bool selected)
        {
            for (int i = 0; i < rows.Count; i++) rows[i].SetCheckedSilent(selected);
            SaveSelection();
        }

        private void ResizeRows()
        {
            // Leaves room for the vertical scrollbar when it is shown; a 500 px client area gives
            // rows 478 px with the bar and 498 px without it. Widths never drop below 150.
            int width = categoriesScroll.ClientSize.Width - (categoriesScroll.VerticalScroll.Visible ? 22 : 2);
            if (width < 150) width = 150;
            for (int i = 0; i < rows.Count; i++) rows[i].Width = width;
        }

        /// <summary>
        /// Only checked rows count. A checked row that has no analysis result raises the category
        /// count but adds no bytes or files. For example, three ticked rows where one is unanalyzed
        /// give "3 categories selected" with only two rows' files.
        /// </summary>
        private void UpdateTotal()
        {
            long bytes = 0;
            int files = 0;
            int selectedCount = 0;
            for (int i = 0; i < rows.Count; i++)
            {
                if (!rows[i].Checked) continue;
                selectedCount++;
                if (rows[i].Result == null) continue;
                bytes += rows[i].Result.Bytes;
                files += rows[i].Result.Files;
            }
            totalLabel.Text = SystemInfo.FormatBytes(bytes);
            // The byte total is always refreshed. While busy, the status line and the Clean button
            // belong to the running operation, so they are left unchanged.
            if (busy) return;
            summaryLabel.Text = selectedCount + (selectedCount == 1 ? " category selected" : " categories selected") + "  -  " + files.ToString("#,##0") + " files";
            cleanButton.Enabled = selectedCount > 0 && !busy;
        }

        private async void AnalyzeAsync()
        {
            // Callers must check busy first; CleanSelected calls this directly after resetting
            // busy so that a re-scan follows each clean.
            busy = true;
            cancellation = new CancellationTokenSource();
            SetBusyUi(true, "Analyzing selected locations ...");
            for (int i = 0; i < rows.Count; i++) rows[i].SetScanning(true);
            activityBar.Marquee = true;

            List<string> ids = new List<string>();
            // Every category is analyzed, ticked or not, so a row ticked later already has figures
            // to show.
            for (int i = 0; i < categories.Count; i++) ids.Add(categories[i].Id);
            try
            {
                // The token is taken into a local so the background delegate keeps this run's
                // token even if the field is replaced later.
                CancellationToken token = cancellation.Token;
                List<CleanerCategoryResult> results = await Task.Run(delegate { return CleanerEngine.Analyze(ids, token); });
                // The page may have been disposed while the task ran; touching its controls after
                // that would fail.
                if (IsDisposed) return;
                ApplyResults(results);
                lastAnalyze = DateTime.UtcNow;
                // busy is cleared before SetBusyUi so the UpdateTotal call inside it rewrites the
                // status line and re-enables Clean.
                busy = false;
                SetBusyUi(false, null);
                activityBar.Marquee = false;
                activityBar.Value = 0;
                UpdateTotal();
                statsLabel.Text = "Cleaned all time: " + SystemInfo.FormatBytes(StatsStore.Current.JunkCleanedBytes);
            }
            catch (OperationCanceledException)
            {
                if (!IsDisposed)
                {
                    SetBusyUi(false, "Analysis stopped");
                    activityBar.Marquee = false;
                    activityBar.Value = 0;
                    UpdateTotal();
                }
            }
            catch (Exception ex)
            {
                if (!IsDisposed)
                {
                    SetBusyUi(false, "Analysis failed");
                    activityBar.Marquee = false;
                    activityBar.Value = 0;
                    Dialogs.Error(FindForm(), "Analyze failed", ex.Message);
                }
            }
            finally
            {
                // Cleared in finally so a cancel or failure never leaves the page stuck busy. This
                // runs after the early return for a disposed page too. Totals are refreshed while
                // busy is still set, so a stopped or failed status line stays.
                for (int i = 0; i < rows.Count; i++) rows[i].SetScanning(false);
                if (!IsDisposed) UpdateTotal();
                busy = false;
            }
        }

        private void ApplyResults(List<CleanerCategoryResult> results)
        {
            // Results are keyed by category id, ignoring case; if an id appears twice, the later
            // result wins. Rows with no matching result are reset to null and drop out of the
            // totals.
            Dictionary<string, CleanerCategoryResult> map = new Dictionary<string, CleanerCategoryResult>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < results.Count; i++) map[results[i].CategoryId] = results[i];
            for (int i = 0; i < rows.Count; i++)
            {
                CleanerCategoryResult result;
                if (map.TryGetValue(rows[i].Category.Id, out result))
                    rows[i].SetResult(result);
                else
                    rows[i].SetResult(null);
            }
        }

        private async void CleanSelected()
        {
            if (busy) return;
            // The confirmation figures come from the results of the last analysis stored on the
            // rows, so categories never analyzed add nothing to the shown size.
            List<string> ids = new List<string>();
            long selectedBytes = 0;
            int selectedFiles = 0;
            bool includesRecycleBin = false;
            for (int i = 0; i < rows.Count; i++)
            {
                if (!rows[i].Checked) continue;
                ids.Add(rows[i].Category.Id);
                if (rows[i].Category.RecycleBin) includesRecycleBin = true;
                if (rows[i].Result != null) { selectedBytes += rows[i].Result.Bytes; selectedFiles += rows[i].Result.Files; }
            }
            if (ids.Count == 0)
            {
                Dialogs.Info(FindForm(), "Smart clean", "Select at least one cleanup category first.");
                return;
            }
            // The Recycle Bin notice is appended only when at least one ticked category is flagged
            // as the Recycle Bin.
            string message = "Permanently remove " + SystemInfo.FormatBytes(selectedBytes) + " from " + ids.Count + " categories (" + selectedFiles.ToString("#,##0") + " files)? Files that are in use will be skipped." + (includesRecycleBin ? "\n\nThe Recycle Bin will be emptied." : string.Empty);
            if (!Dialogs.Confirm(FindForm(), "Clean now?", message, "Clean now", false)) return;

            busy = true;
            cancellation = new CancellationTokenSource();
            SetBusyUi(true, "Cleaning ...");
            activityBar.Marquee = true;

            try
            {
                CancellationToken token = cancellation.Token;
                // The window handle is read here on the UI thread and handed to the engine;
                // without a form, IntPtr.Zero is passed instead.
                IntPtr owner = FindForm() != null ? FindForm().Handle : IntPtr.Zero;
                CleanupResult result = await Task.Run(delegate { return CleanerEngine.Clean(ids, owner, token); });
                if (IsDisposed) return;
                activityBar.Marquee = false;
                // The bar is shown full only briefly, because the analysis started below switches
                // it back to marquee.
                activityBar.Value = 100;
                statsLabel.Text = "Cleaned all time: " + SystemInfo.FormatBytes(StatsStore.Current.JunkCleanedBytes);
                Dialogs.Info(FindForm(), "Cleanup complete", "Freed " + SystemInfo.FormatBytes(result.BytesFreed) + " across " + result.FilesDeleted.ToString("#,##0") + " files." + (result.Failed > 0 ? "\n\n" + result.Failed + " item(s) were in use or could not be removed." : string.Empty));
                // Marks the old results as stale, then clears busy so AnalyzeAsync can take over
                // the busy state and rescan.
                lastAnalyze = DateTime.MinValue;
                busy = false;
                AnalyzeAsync();
            }
            catch (OperationCanceledException)
            {
                // SetBusyUi runs while busy is still set, so its UpdateTotal leaves "Cleanup
                // stopped" on the status line instead of the selection summary.
                if (!IsDisposed) { SetBusyUi(false, "Cleanup stopped"); activityBar.Marquee = false; activityBar.Value = 0; UpdateTotal(); busy = false; }
            }
            catch (Exception ex)
            {
                // busy is cleared before the error dialog opens, so the page is usable again as
                // soon as the dialog closes.
                if (!IsDisposed) { SetBusyUi(false, "Cleanup failed"); activityBar.Marquee = false; activityBar.Value = 0; busy = false; Dialogs.Error(FindForm(), "Cleanup failed", ex.Message); }
            }
        }

        /// <summary>
        /// Locks out every input that could start or change an operation, including the row
        /// checkboxes. A null or empty message keeps the current status text. When leaving the busy
        /// state it also retotals, which rewrites the status line only if busy is already false.
        /// </summary>
        private void SetBusyUi(bool isBusy, string message)
        {
            analyzeButton.Enabled = !isBusy;
            cleanButton.Enabled = !isBusy;
            cancelButton.Visible = isBusy;
            activityBar.Visible = isBusy;
            selectAllButton.Enabled = !isBusy;
            selectNoneButton.Enabled = !isBusy;
            for (int i = 0; i < rows.Count; i++) rows[i].Enabled = !isBusy;
            if (!string.IsNullOrEmpty(message)) summaryLabel.Text = message;
            if (!isBusy) UpdateTotal();
        }
    }
}
