/*
 * Shows the entries returned by QuarantineManager.GetAll. A summary card with the count, the total
 * size and Refresh, Delete all and Vault buttons sits above a scrollable list of QuarantineRow
 * controls, or an empty-state panel when there are none. LoadEntries is the single rebuild path:
 * it disposes the old rows, builds one wired row per entry and updates the labels and visibility.
 * It runs on construction, activation and Refresh, after each restore or delete, and when
 * EventHub.QuarantineChanged fires. Restores and deletes run on a worker through Task.Run after a
 * confirmation dialog. The page checks IsDisposed before touching controls again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using AspisGuard.Core;

namespace AspisGuard.UI.Pages
{
    public class QuarantinePage : PageBase
    {
        private readonly Label countLabel;
        private readonly Label sizeLabel;
        private readonly FlatButton refreshButton;
        private readonly FlatButton deleteAllButton;
        private readonly FlatButton folderButton;
        private readonly FlowLayoutPanel rowsScroll;
        private readonly EmptyState emptyState;
        /// <summary>
        /// Mirrors the QuarantineRow controls inside rowsScroll so ResizeRows can set their widths
        /// directly. LoadEntries clears and refills both together.
        /// </summary>
        private readonly List<QuarantineRow> rows = new List<QuarantineRow>();
        private RoundedPanel summaryCard;
        private RoundedPanel listCard;

        public QuarantinePage(AppContext app) : base(app)
        {
            // The header row is fixed at 68px and the summary card at 114px, and the list card
            // takes all remaining height.
            var rootLayout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, BackColor = Theme.Bg };
            rootLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 68));
            rootLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 114));
            rootLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            rootLayout.Controls.Add(Ui.PageHeader("Quarantine", "Isolated threats, encrypted and ready to restore or remove"), 0, 0);

            summaryCard = new RoundedPanel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 0, 14),
                FillColor = Theme.Card,
                BorderColor = Theme.BorderSoft,
                Radius = 12,
            };

            var summaryTitle = Ui.Label("QUARANTINE VAULT", 7.75f, Theme.Muted, FontStyle.Bold);
            summaryTitle.Location = new Point(20, 14);

            countLabel = Ui.Label("0 items", 20f, Theme.Text, FontStyle.Bold);
            countLabel.Location = new Point(18, 30);

            sizeLabel = Ui.Label("No quarantined items", 8.5f, Theme.Muted);
            sizeLabel.Location = new Point(20, 68);

            refreshButton = new FlatButton("Refresh", ButtonStyle.Secondary);
            refreshButton.Icon = AspisIcon.Update;
            refreshButton.Size = new Size(104, 34);
            refreshButton.Font = Theme.GetFont(8.5f, FontStyle.Bold);
            refreshButton.Click += delegate { LoadEntries(); };

            deleteAllButton = new FlatButton("Delete all", ButtonStyle.Ghost);
            deleteAllButton.Icon = AspisIcon.Trash;
            deleteAllButton.Size = new Size(112, 34);
            deleteAllButton.Font = Theme.GetFont(8.5f, FontStyle.Bold);
            deleteAllButton.Click += delegate { DeleteAll(); };

            folderButton = new FlatButton("Vault", ButtonStyle.Ghost);
            folderButton.Icon = AspisIcon.Folder;
            folderButton.Size = new Size(94, 34);
            folderButton.Font = Theme.GetFont(8.5f, FontStyle.Bold);
            folderButton.Click += delegate { OpenVault(); };

            summaryCard.Controls.Add(summaryTitle);
            summaryCard.Controls.Add(countLabel);
            summaryCard.Controls.Add(sizeLabel);
            summaryCard.Controls.Add(refreshButton);
            summaryCard.Controls.Add(deleteAllButton);
            summaryCard.Controls.Add(folderButton);
            // The buttons are laid out right to left from the card's edge, each placed from the
            // previous one's Left, so this order of assignments matters. At card width 700, Vault
            // sits at x 586, Refresh at 474 and Delete all at 354, and sizeLabel becomes 324 wide
            // so its text stops before the buttons.
            summaryCard.Resize += delegate
            {
                folderButton.Location = new Point(summaryCard.Width - 20 - folderButton.Width, 32);
                refreshButton.Location = new Point(folderButton.Left - 8 - refreshButton.Width, 32);
                deleteAllButton.Location = new Point(refreshButton.Left - 8 - deleteAllButton.Width, 32);
                sizeLabel.Width = Math.Max(120, deleteAllButton.Left - 30);
            };

            rootLayout.Controls.Add(summaryCard, 0, 1);

            // Scrollable list card area
            listCard = new RoundedPanel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0),
                FillColor = Theme.Card,
                BorderColor = Theme.BorderSoft,
                Radius = 12,
            };

            var listTitle = Ui.Label("Quarantined items", 10.5f, Theme.Text, FontStyle.Bold);
            listTitle.Location = new Point(20, 16);

            var listSub = Ui.Label("Encrypted with AES-256 and protected by a machine-bound key", 8.25f, Theme.Muted);
            listSub.Location = new Point(21, 38);

            // Starts hidden. LoadEntries shows either this list or emptyState, never both.
            // Top-down flow without wrapping gives one row per line, with vertical scrolling.
            rowsScroll = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = true,
                BackColor = Theme.Card,
                Location = new Point(18, 62),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                Size = new Size(500, 200),
                Visible = false,
            };
            // ClientSize shrinks or grows when the vertical scrollbar appears or disappears, so
            // the rows are refitted each time.
            rowsScroll.ClientSizeChanged += delegate { ResizeRows(); };
            Theme.DarkenScrollbars(rowsScroll);

            emptyState = new EmptyState();
            // Occupies the same rectangle as rowsScroll, and the two are toggled against each
            // other.
            emptyState.Location = new Point(18, 62);
            emptyState.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            emptyState.SetContent("Quarantine is empty", "Threats isolated by File Shield and scans will appear here.", AspisIcon.Lock);

            listCard.Controls.Add(listTitle);
            listCard.Controls.Add(listSub);
            listCard.Controls.Add(rowsScroll);
            listCard.Controls.Add(emptyState);
            // The inner area starts at y 62, with an 18px margin on each side and 14px at the
            // bottom. A 600x400 card gives 564x324 for both the list and the empty state.
            listCard.Resize += delegate
            {
                int innerWidth = Math.Max(100, listCard.Width - 36);
                int innerHeight = Math.Max(60, listCard.Height - 62 - 14);
                rowsScroll.Size = new Size(innerWidth, innerHeight);
                emptyState.Size = new Size(innerWidth, innerHeight);
                ResizeRows();
            };

            rootLayout.Controls.Add(listCard, 0, 2);
            this.Controls.Add(rootLayout);

            // Unsubscribed in Shutdown. OnQuarantineChanged also returns early once the page is
            // disposed.
            EventHub.QuarantineChanged += OnQuarantineChanged;
            LoadEntries();
        }

        public override void OnActivated() { LoadEntries(); }
        public override void Shutdown() { EventHub.QuarantineChanged -= OnQuarantineChanged; }

        /// <summary>
        /// The event may be raised off the UI thread, so LoadEntries is posted through BeginInvoke.
        /// Failures from BeginInvoke, such as when no window handle exists, are swallowed so the
        /// raiser is unaffected.
        /// </summary>
        private void OnQuarantineChanged()
        {
            if (IsDisposed) return;
            if (InvokeRequired) { try { BeginInvoke(new Action(LoadEntries)); } catch { } return; }
            LoadEntries();
        }

        private void LoadEntries()
        {
            var entries = QuarantineManager.GetAll();

            // Each old row is removed from the front and disposed explicitly, because removing a
            // control from a collection does not dispose it. Their event handlers go away with
            // them.
            while (rowsScroll.Controls.Count > 0)
            {
                Control c = rowsScroll.Controls[0];
                rowsScroll.Controls.RemoveAt(0);
                c.Dispose();
            }
            rows.Clear();

            for (int i = 0; i < entries.Count; i++)
            {
                var row = new QuarantineRow(entries[i]);
                row.RestoreClicked += delegate(QuarantineRow sender) { RestoreEntry(sender); };
                row.DeleteClicked += delegate(QuarantineRow sender) { DeleteEntry(sender); };
                rows.Add(row);
                rowsScroll.Controls.Add(row);
            }

            ResizeRows();
            // A count of 1 gives "1 item"; 0 or any other count gives the plural form.
            countLabel.Text = entries.Count + (entries.Count == 1 ? " item" : " items");
            sizeLabel.Text = entries.Count == 0
                ? "No quarantined items"
                : SystemInfo.FormatBytes(QuarantineManager.TotalSize) + " isolated  -  encrypted at rest";

            bool hasRows = entries.Count > 0;
            rowsScroll.Visible = hasRows;
            emptyState.Visible = !hasRows;
            // Delete all is hidden whenever there is nothing to delete.
            deleteAllButton.Visible = hasRows;
        }

        private void ResizeRows()
        {
            // FlowLayoutPanel auto-shows its vertical scrollbar (~17px) when items overflow,
            // which shrinks ClientSize.Width and leaves rows ~17px wider than the viewport,
            // pushing the delete button off-screen.
            int width = rowsScroll.ClientSize.Width - (rowsScroll.VerticalScroll.Visible ? 22 : 2);
            // This subtracts 22 when the scrollbar is visible and 2 otherwise, with a floor of
            // 150. A client width of 564 with the scrollbar showing gives rows 542 wide.
            if (width < 150) width = 150;
            for (int i = 0; i < rows.Count; i++)
                rows[i].Width = width;
        }

        /// <summary>
        /// Declared async void so it can be called from the row's event handler. It asks for
        /// confirmation, marks the row busy, restores on a worker, then reports the result and
        /// reloads.
        /// </summary>
        private async void RestoreEntry(QuarantineRow row)
        {
            string warning = "Restore " + row.Entry.ThreatName + " to:\n\n" + row.Entry.OriginalPath;
            // The extra warning is added only while real-time protection is running, since a
            // restored file may be quarantined again.
            if (App.Realtime.IsRunning) warning += "\n\nFile Shield is active. It will scan the restored file and may quarantine it again. Pause File Shield first if you trust this file.";
            if (!Dialogs.Confirm(FindForm(), "Restore file", warning, "Restore", false)) return;
            row.SetBusy(true);
            string restored = string.Empty, error = string.Empty;
            // restored and error are captured by the lambda, so the values Restore writes on the
            // worker can be read here after the await.
            bool ok = await Task.Run(delegate { return QuarantineManager.Restore(row.Entry.Id, out restored, out error); });
            // If the page was disposed during the await, it stops before touching any controls or
            // showing dialogs.
            if (IsDisposed) return;
            row.SetBusy(false);
            if (!ok) { Dialogs.Error(FindForm(), "Restore failed", error); return; }
            Dialogs.Info(FindForm(), "File restored", "The file was restored to:\n\n" + restored);
            LoadEntries();
        }

        private async void DeleteEntry(QuarantineRow row)
        {
            if (!Dialogs.Confirm(FindForm(), "Delete quarantined file",
                "Permanently delete " + row.Entry.ThreatName + "?\n\nThe quarantined copy will be destroyed and cannot be restored.",
                "Delete", true))
                return;

            row.SetBusy(true);
            string error = string.Empty;
            // error is captured by the lambda so the message set on the worker can be shown after
            // the await.
            bool ok = await Task.Run(delegate { return QuarantineManager.Delete(row.Entry.Id, out error); });
            if (IsDisposed) return;

            row.SetBusy(false);
            if (!ok) { Dialogs.Error(FindForm(), "Delete failed", error); return; }
            LoadEntries();
        }

        private async void DeleteAll()
        {
            // The count comes from the rows currently shown, and an empty list returns without
            // prompting.
            int total = rows.Count;
            if (total == 0) return;
            if (!Dialogs.Confirm(FindForm(), "Delete all quarantined files",
                "Permanently delete all " + total + " quarantined item(s)?\n\nThis cannot be undone.",
                "Delete all", true))
                return;

            // The button stays disabled while the worker runs, so a second click cannot start
            // another bulk delete.
            deleteAllButton.Enabled = false;
            int failed = 0;
            int removed = await Task.Run(delegate { return QuarantineManager.DeleteAll(out failed); });

            if (IsDisposed) return;
            deleteAllButton.Enabled = true;
            // An error appears only when some items failed. The list is reloaded either way so
            // partially deleted items disappear.
            if (failed > 0) Dialogs.Error(FindForm(), "Delete incomplete", removed + " item(s) deleted, " + failed + " failed.");
            LoadEntries();
        }

        private void OpenVault()
        {
            // The path is wrapped in quotes so a folder containing spaces reaches explorer as one
            // argument. Any failure to start it is shown in an error dialog.
            try { Process.Start("explorer.exe", "\"" + AppPaths.Quarantine + "\""); }
            catch (Exception ex) { Dialogs.Error(FindForm(), "Vault folder", ex.Message); }
        }
    }
}
