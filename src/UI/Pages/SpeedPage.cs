/*
 * A startup-programs page: it lists each entry StartupManager reports as a StartupRow inside a
 * scrolling list, with a summary card that counts enabled and disabled entries. LoadEntries is the
 * single rebuild path. The constructor, OnActivated, the Refresh button and every enable or
 * disable action all call it, and it replaces every row. Row widths are set by hand through
 * ResizeRows, which runs after each rebuild and whenever the list card or the scroll area's client
 * area changes size. The rows list and the scroll panel's children must stay in step, because
 * ResizeRows walks only the list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using AspisGuard.Core;

namespace AspisGuard.UI.Pages
{
    /// <summary>Startup programs: a summary card and one StartupRow per entry.</summary>
    public class SpeedPage : PageBase
    {
        private readonly Label countLabel;
        private readonly Label enabledLabel;
        private readonly FlatButton refreshButton;
        private readonly FlowLayoutPanel rowsScroll;
        private readonly EmptyState emptyState;
        /// <summary>
        /// Mirrors the StartupRow children of rowsScroll so ResizeRows can size them. LoadEntries
        /// clears and refills both together.
        /// </summary>
        private readonly List<StartupRow> rows = new List<StartupRow>();
        private RoundedPanel summaryCard;
        private RoundedPanel listCard;

        public SpeedPage(AppContext app) : base(app)
        {
            // Three stacked rows: a 68 px header, a 114 px summary card, and the list card, which
            // takes all remaining height.
            var rootLayout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, BackColor = Theme.Bg };
            rootLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 68));
            rootLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 114));
            rootLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            rootLayout.Controls.Add(Ui.PageHeader("Startup & Speed", "Programs that start with Windows, disabled safely with a backup"), 0, 0);

            summaryCard = new RoundedPanel { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 0, 14), FillColor = Theme.Card, BorderColor = Theme.BorderSoft, Radius = 12 };
            var summaryTitle = Ui.Label("STARTUP PROGRAMS", 7.75f, Theme.Muted, FontStyle.Bold);
            summaryTitle.Location = new Point(20, 14);
            countLabel = Ui.Label("0 programs", 20f, Theme.Text, FontStyle.Bold);
            countLabel.Location = new Point(18, 30);
            enabledLabel = Ui.Label(string.Empty, 8.5f, Theme.Muted);
            enabledLabel.Location = new Point(20, 68);
            refreshButton = new FlatButton("Refresh", ButtonStyle.Secondary);
            refreshButton.Icon = AspisIcon.Update;
            refreshButton.Size = new Size(104, 34);
            refreshButton.Font = Theme.GetFont(8.5f, FontStyle.Bold);
            // Refresh rereads the entries from StartupManager and rebuilds every row.
            refreshButton.Click += delegate { LoadEntries(); };
            summaryCard.Controls.Add(summaryTitle);
            summaryCard.Controls.Add(countLabel);
            summaryCard.Controls.Add(enabledLabel);
            summaryCard.Controls.Add(refreshButton);
            // The button is placed by hand so it stays 20 px from the card's right edge at y 32 as
            // the card resizes.
            summaryCard.Resize += delegate { refreshButton.Location = new Point(summaryCard.Width - 20 - refreshButton.Width, 32); };
            rootLayout.Controls.Add(summaryCard, 0, 1);

            listCard = new RoundedPanel { Dock = DockStyle.Fill, Margin = new Padding(0), FillColor = Theme.Card, BorderColor = Theme.BorderSoft, Radius = 12 };
            var listTitle = Ui.Label("Startup items", 10.5f, Theme.Text, FontStyle.Bold);
            listTitle.Location = new Point(20, 16);
            var listSub = Ui.Label("Disabling moves an item into a backup, so it can be enabled again later", 8.25f, Theme.Muted);
            listSub.Location = new Point(21, 38);
            // The scroll area starts hidden. LoadEntries then shows either it or emptyState, never
            // both, and listCard.Resize replaces this size.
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
            // A vertical scrollbar appearing or disappearing changes the client width, so the rows
            // are resized to match.
            rowsScroll.ClientSizeChanged += delegate { ResizeRows(); };
            Theme.DarkenScrollbars(rowsScroll);
            emptyState = new EmptyState();
            emptyState.Location = new Point(18, 62);
            emptyState.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            emptyState.SetContent("No startup programs", "Nothing is set to start with Windows.", AspisIcon.Startup);
            listCard.Controls.Add(listTitle);
            listCard.Controls.Add(listSub);
            listCard.Controls.Add(rowsScroll);
            listCard.Controls.Add(emptyState);
            listCard.Resize += delegate
            {
                // The inner area sits 18 px from each side and starts 62 px down with 14 px below.
                // For example, a 600 x 400 card gives 564 x 324, with a floor of 100 x 60.
                int innerWidth = Math.Max(100, listCard.Width - 36);
                int innerHeight = Math.Max(60, listCard.Height - 62 - 14);
                rowsScroll.Size = new Size(innerWidth, innerHeight);
                emptyState.Size = new Size(innerWidth, innerHeight);
                ResizeRows();
            };
            rootLayout.Controls.Add(listCard, 0, 2);
            Controls.Add(rootLayout);
            // Fills the list once at construction. OnActivated refreshes it again each time the
            // page is shown.
            LoadEntries();
        }

        public override void OnActivated() { LoadEntries(); }

        private void LoadEntries()
        {
            // Entries are read before the old rows are torn down, so the counts below come from
            // one snapshot.
            List<StartupEntry> entries = StartupManager.GetEntries();
            // Each old row is detached from the panel before it is disposed, and the loop runs
            // until the panel has no children. The handlers wired to the old rows go with them.
            while (rowsScroll.Controls.Count > 0)
            {
                Control c = rowsScroll.Controls[0];
                rowsScroll.Controls.RemoveAt(0);
                c.Dispose();
            }
            rows.Clear();
            int enabled = 0;
            foreach (StartupEntry entry in entries)
            {
                if (entry.Enabled) enabled++;
                var row = new StartupRow(entry);
                // Each handler takes the row that raised it, so one closure shape serves every
                // entry.
                row.DisableClicked += delegate(StartupRow sender) { Toggle(sender, false); };
                row.EnableClicked += delegate(StartupRow sender) { Toggle(sender, true); };
                row.OpenClicked += delegate(StartupRow sender) { OpenLocation(sender.Entry); };
                rows.Add(row);
                rowsScroll.Controls.Add(row);
            }
            ResizeRows();
            // Only a count of exactly 1 uses the singular. Zero reads "0 programs".
            countLabel.Text = entries.Count + (entries.Count == 1 ? " program" : " programs");
            // For example, 5 entries with 3 enabled reads "3 enabled  -  2 disabled".
            enabledLabel.Text = enabled + " enabled  -  " + (entries.Count - enabled) + " disabled";
            rowsScroll.Visible = entries.Count > 0;
            emptyState.Visible = entries.Count == 0;
        }

        private void ResizeRows()
        {
            // Leaves 22 px for a visible vertical scrollbar, otherwise 2 px. For example, a 564 px
            // client width with the scrollbar gives 542. Rows never go below 150 px.
            int width = rowsScroll.ClientSize.Width - (rowsScroll.VerticalScroll.Visible ? 22 : 2);
            if (width < 150) width = 150;
            for (int i = 0; i < rows.Count; i++) rows[i].Width = width;
        }

        private void Toggle(StartupRow row, bool enable)
        {
            string error;
            // Both calls report failure through the out parameter, whose text is shown in the
            // error dialog.
            bool ok = enable ? StartupManager.Enable(row.Entry, out error) : StartupManager.Disable(row.Entry, out error);
            if (!ok) Dialogs.Error(FindForm(), enable ? "Enable failed" : "Disable failed", error);
            // The list is reloaded whether or not the call succeeded, so the rows always show the
            // entries as StartupManager now reports them.
            LoadEntries();
        }

        private void OpenLocation(StartupEntry entry)
        {
            try
            {
                // When the file exists, Explorer opens its folder with the file selected. The path
                // is quoted so spaces survive.
                if (entry.FileExists) Process.Start("explorer.exe", "/select,\"" + entry.FilePath + "\"");
                else
                {
                    // Falls back to the entry's FolderPath, then to the directory part of
                    // FilePath. Without a usable existing folder, the user gets an error instead
                    // of an Explorer window.
                    string folder = !string.IsNullOrEmpty(entry.FolderPath) ? entry.FolderPath : Path.GetDirectoryName(entry.FilePath);
                    if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) { Dialogs.Error(FindForm(), "Open file location", "The program's folder was not found."); return; }
                    Process.Start("explorer.exe", "\"" + folder + "\"");
                }
            }
            catch (Exception ex) { Dialogs.Error(FindForm(), "Open file location", ex.Message); }
        }
    }
}
