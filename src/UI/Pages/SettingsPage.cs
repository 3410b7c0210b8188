/*
 * Builds a scrolling settings screen of stacked cards: protection toggles, scan sensitivity, a
 * daily scan hour, path exclusions, definition updates, Windows integration and an about panel.
 * The constructor creates every control, wires its handler, then fills the controls once through
 * LoadFromSettings and sizes the cards through LayoutCards. Most handlers write into
 * SettingsStore.Current and call SettingsStore.Save at once, so each change persists as soon as it
 * is made. A shared syncing flag makes the handlers ignore events that fire while the page itself
 * is pushing stored values into the controls. The page re-reads settings in OnActivated and
 * follows File Shield state through EventHub.ProtectionChanged until Shutdown unsubscribes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using AspisGuard.Core;

namespace AspisGuard.UI.Pages
{
    /// <summary>
    /// A page hosted by PageBase, which supplies the App context used for the File Shield toggle
    /// and its running state.
    /// </summary>
    public class SettingsPage : PageBase
    {
        private readonly FlowLayoutPanel body;
        /// <summary>
        /// Every card added through AddCard, kept so LayoutCards can give them all the same width.
        /// </summary>
        private readonly List<RoundedPanel> cards;
        private readonly SettingToggleRow realtimeRow;
        private readonly SettingToggleRow autoQuarantineRow;
        private readonly SettingToggleRow archivesRow;
        private readonly SettingToggleRow notificationsRow;
        private readonly SegmentButton lowSegment;
        private readonly SegmentButton balancedSegment;
        private readonly SegmentButton highSegment;
        private readonly Label sensitivityDescription;
        private readonly SettingToggleRow scheduleRow;
        private readonly Label hourLabel;
        private readonly FlatButton hourMinus;
        private readonly FlatButton hourPlus;
        private readonly TextBox exclusionsBox;
        private readonly FlatButton exclusionsSave;
        private readonly Label exclusionsStatus;
        private readonly Label definitionsSummary;
        private readonly TextBox updateUrlBox;
        private readonly FlatButton checkUpdatesButton;
        private readonly FlatButton importButton;
        private readonly Label updateStatus;
        private readonly SettingToggleRow startWithWindowsRow;
        private readonly SettingToggleRow minimizeRow;
        private readonly FlatButton dataFolderButton;
        private readonly FlatButton logsButton;
        private readonly Label aboutDefinitions;
        /// <summary>
        /// Card panels are kept in fields so the Resize handlers and layout code can reach them
        /// after construction.
        /// </summary>
        private RoundedPanel protectionCard;
        private RoundedPanel scanningCard;
        private RoundedPanel scheduleCard;
        private RoundedPanel exclusionsCard;
        private RoundedPanel definitionsCard;
        private RoundedPanel windowsCard;
        private RoundedPanel aboutCard;
        /// <summary>
        /// True while LoadFromSettings or RefreshProtectionRow sets control states. Every toggle
        /// handler and SetSensitivity return early while it is set, so loading values never writes
        /// them back or triggers side effects.
        /// </summary>
        private bool syncing;
        /// <summary>
        /// Mirror of the stored ScheduledScanHour, kept in the range 0 to 23 by ChangeHour.
        /// </summary>
        private int scheduleHour;

        /// <summary>
        /// All controls are created and wired here, and their handlers may fire while the page
        /// exists. Loading values, layout and the event subscription come last, after every control
        /// they touch exists.
        /// </summary>
        public SettingsPage(AppContext app) : base(app)
        {
            cards = new List<RoundedPanel>();

            // Two rows: a fixed 68 pixel header, and a body that takes the rest of the height.
            TableLayoutPanel layout = new TableLayoutPanel();
            layout.Dock = DockStyle.Fill;
            layout.ColumnCount = 1;
            layout.RowCount = 2;
            layout.BackColor = Theme.Bg;
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 68f));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            layout.Controls.Add(Ui.PageHeader("Settings", "Protection, scanning, updates and Windows integration"), 0, 0);

            // A single top-down column with wrapping off, so cards stack vertically and the panel
            // scrolls when they overflow.
            body = new FlowLayoutPanel();
            body.Dock = DockStyle.Fill;
            body.FlowDirection = FlowDirection.TopDown;
            body.WrapContents = false;
            body.AutoScroll = true;
            body.BackColor = Theme.Bg;
            body.Padding = new Padding(0);
            // Any change in the body's client area, including a scrollbar appearing or
            // disappearing, recomputes the shared card width.
            body.ClientSizeChanged += (s, e) => LayoutCards();
            Theme.DarkenScrollbars(body);
            layout.Controls.Add(body, 0, 1);
            Controls.Add(layout);

            // Protection
            protectionCard = NewCard("Protection", "Real-time defense and automatic threat handling", 246);
            realtimeRow = new SettingToggleRow("File Shield", "Scan files and downloads as they are created or changed", 58);
            // Unlike the other rows, this one does not write a setting. It asks App to start or
            // stop protection, and the row's shown state is later re-read from
            // App.Realtime.IsRunning.
            realtimeRow.Toggled += row =>
            {
                if (!syncing) App.SetProtection(row.Checked);
            };
            autoQuarantineRow = new SettingToggleRow("Auto-quarantine", "Move confirmed threats into the encrypted vault automatically", 104);
            // Each remaining protection toggle follows the same pattern: ignore while syncing,
            // otherwise store the new value and save right away.
            autoQuarantineRow.Toggled += row =>
            {
                if (!syncing)
                {
                    SettingsStore.Current.AutoQuarantine = row.Checked;
                    SettingsStore.Save();
                }
            };
            archivesRow = new SettingToggleRow("Scan inside archives", "Inspect ZIP contents for known threats and suspicious names", 150);
            archivesRow.Toggled += row =>
            {
                if (!syncing)
                {
                    SettingsStore.Current.ScanArchives = row.Checked;
                    SettingsStore.Save();
                }
            };
            notificationsRow = new SettingToggleRow("Desktop notifications", "Show tray alerts when a threat is blocked", 196);
            notificationsRow.Toggled += row =>
            {
                if (!syncing)
                {
                    SettingsStore.Current.Notifications = row.Checked;
                    SettingsStore.Save();
                }
            };
            protectionCard.Controls.Add(realtimeRow);
            protectionCard.Controls.Add(autoQuarantineRow);
            protectionCard.Controls.Add(archivesRow);
            protectionCard.Controls.Add(notificationsRow);
            // The rows are re-stretched whenever the card is resized, which happens each time
            // LayoutCards changes the card width.
            protectionCard.Resize += (s, e) =>
            {
                ResizeToggleRow(realtimeRow, protectionCard);
                ResizeToggleRow(autoQuarantineRow, protectionCard);
                ResizeToggleRow(archivesRow, protectionCard);
                ResizeToggleRow(notificationsRow, protectionCard);
            };
            AddCard(protectionCard);

            // Scanning
            scanningCard = NewCard("Scanning", "Choose how aggressively the scanner treats suspicious behavior", 164);
            Label sensitivityLabel = Ui.Label("Sensitivity", 9f, Theme.TextSoft, FontStyle.Bold);
            sensitivityLabel.Location = new Point(20, 60);
            // The three segments sit side by side with 8 pixel gaps: Low spans 20 to 114, Balanced
            // starts at 122 and ends at 226, and High starts at 234.
            lowSegment = new SegmentButton("Low");
            lowSegment.Size = new Size(94, 34);
            lowSegment.Location = new Point(20, 84);
            lowSegment.Click += (s, e) => SetSensitivity("Low");
            balancedSegment = new SegmentButton("Balanced");
            balancedSegment.Size = new Size(104, 34);
            balancedSegment.Location = new Point(122, 84);
            balancedSegment.Click += (s, e) => SetSensitivity("Balanced");
            highSegment = new SegmentButton("High");
            highSegment.Size = new Size(94, 34);
            highSegment.Location = new Point(234, 84);
            highSegment.Click += (s, e) => SetSensitivity("High");
            sensitivityDescription = Ui.Label(string.Empty, 8.25f, Theme.Muted, FontStyle.Regular);
            sensitivityDescription.AutoSize = false;
            sensitivityDescription.Location = new Point(20, 128);
            sensitivityDescription.Height = 28;
            scanningCard.Controls.Add(sensitivityLabel);
            scanningCard.Controls.Add(lowSegment);
            scanningCard.Controls.Add(balancedSegment);
            scanningCard.Controls.Add(highSegment);
            scanningCard.Controls.Add(sensitivityDescription);
            // The description fills the card minus a 20 pixel margin on each side, but never drops
            // below 100 pixels.
            scanningCard.Resize += (s, e) =>
            {
                sensitivityDescription.Width = Math.Max(100, scanningCard.Width - 40);
            };
            AddCard(scanningCard);

            // Scheduled scan
            scheduleCard = NewCard("Scheduled scan", "Run a quiet quick scan in the background once a day", 188);
            scheduleRow = new SettingToggleRow("Daily quick scan", "Scans the usual malware locations at the selected hour", 58);
            // The store must be updated before UpdateHourControls runs, because that method reads
            // the enabled state from SettingsStore.Current rather than from the row.
            scheduleRow.Toggled += row =>
            {
                if (syncing) return;
                SettingsStore.Current.ScheduledScanEnabled = row.Checked;
                SettingsStore.Save();
                UpdateHourControls();
            };
            // The initial text is replaced in LoadFromSettings with the stored hour.
            hourLabel = Ui.Label("03:00", 10f, Theme.Text, FontStyle.Bold);
            hourLabel.AutoSize = false;
            hourLabel.TextAlign = ContentAlignment.MiddleCenter;
            hourLabel.Size = new Size(52, 32);
            hourLabel.Location = new Point(58, 134);
            // The minus and plus buttons step the hour with wraparound. They are greyed out while
            // the daily scan is off.
            hourMinus = new FlatButton("-", ButtonStyle.Secondary);
            hourMinus.Size = new Size(32, 32);
            hourMinus.Font = Theme.GetFont(11f, FontStyle.Bold);
            hourMinus.Location = new Point(20, 134);
            hourMinus.Click += (s, e) => ChangeHour(-1);
            hourPlus = new FlatButton("+", ButtonStyle.Secondary);
            hourPlus.Size = new Size(32, 32);
            hourPlus.Font = Theme.GetFont(11f, FontStyle.Bold);
            hourPlus.Location = new Point(116, 134);
            hourPlus.Click += (s, e) => ChangeHour(1);
            Label startTimeLabel = Ui.Label("Start time", 8.5f, Theme.Muted, FontStyle.Regular);
            startTimeLabel.Location = new Point(20, 112);
            scheduleCard.Controls.Add(scheduleRow);
            scheduleCard.Controls.Add(startTimeLabel);
            scheduleCard.Controls.Add(hourMinus);
            scheduleCard.Controls.Add(hourLabel);
            scheduleCard.Controls.Add(hourPlus);
            scheduleCard.Resize += (s, e) => ResizeToggleRow(scheduleRow, scheduleCard);
            AddCard(scheduleCard);

            // Exclusions
            exclusionsCard = NewCard("Exclusions", "Paths or wildcards skipped by scans and File Shield", 238);
            exclusionsBox = new TextBox();
            Ui.StyleTextBox(exclusionsBox);
            exclusionsBox.Multiline = true;
            exclusionsBox.ScrollBars = ScrollBars.Vertical;
            exclusionsBox.WordWrap = false;
            exclusionsBox.AcceptsReturn = true;
            exclusionsBox.Location = new Point(20, 64);
            exclusionsBox.Height = 104;
            exclusionsBox.Font = Theme.GetFont(8.75f, FontStyle.Regular);
            Label exclusionsHint = Ui.Label("One path or wildcard per line. Example: C:\\Tools\\*", 8f, Theme.Muted, FontStyle.Regular);
            exclusionsHint.Location = new Point(20, 178);
            exclusionsStatus = Ui.Label(string.Empty, 8f, Theme.Success, FontStyle.Regular);
            exclusionsStatus.Location = new Point(20, 202);
            // The initial x of 500 is only a placeholder. The card's Resize handler right-aligns
            // the button.
            exclusionsSave = new FlatButton("Save exclusions", ButtonStyle.Secondary);
            exclusionsSave.Size = new Size(126, 32);
            exclusionsSave.Font = Theme.GetFont(8.5f, FontStyle.Bold);
            exclusionsSave.Location = new Point(500, 196);
            exclusionsSave.Click += (s, e) => SaveExclusions();
            exclusionsCard.Controls.Add(exclusionsBox);
            exclusionsCard.Controls.Add(exclusionsHint);
            exclusionsCard.Controls.Add(exclusionsStatus);
            exclusionsCard.Controls.Add(exclusionsSave);
            // Keeps the button 20 pixels from the right edge. For example, a card width of 778
            // places the 126 pixel button at x = 778 - 20 - 126 = 632.
            exclusionsCard.Resize += (s, e) =>
            {
                exclusionsBox.Width = Math.Max(120, exclusionsCard.Width - 40);
                exclusionsSave.Location = new Point(exclusionsCard.Width - 20 - exclusionsSave.Width, 196);
            };
            AddCard(exclusionsCard);

            // Definition updates
            definitionsCard = NewCard("Definition updates", "Hashes and byte patterns used by the scanning engine", 252);
            definitionsSummary = Ui.Label(string.Empty, 8.75f, Theme.TextSoft, FontStyle.Regular);
            definitionsSummary.AutoSize = false;
            definitionsSummary.Location = new Point(20, 58);
            definitionsSummary.Height = 20;
            Label updateUrlLabel = Ui.Label("HTTPS update URL", 8.25f, Theme.Muted, FontStyle.Regular);
            updateUrlLabel.Location = new Point(20, 86);
            updateUrlBox = new TextBox();
            Ui.StyleTextBox(updateUrlBox);
            updateUrlBox.Location = new Point(20, 106);
            updateUrlBox.Height = 26;
            checkUpdatesButton = new FlatButton("Check now", ButtonStyle.Primary);
            checkUpdatesButton.Icon = AspisIcon.Update;
            checkUpdatesButton.Size = new Size(124, 34);
            checkUpdatesButton.Font = Theme.GetFont(8.5f, FontStyle.Bold);
            checkUpdatesButton.Location = new Point(20, 150);
            // CheckUpdatesAsync saves the URL from the text box before checking, so whatever is
            // typed is stored even if the check fails.
            checkUpdatesButton.Click += (s, e) => CheckUpdatesAsync();
            importButton = new FlatButton("Import file", ButtonStyle.Secondary);
            importButton.Icon = AspisIcon.File;
            importButton.Size = new Size(124, 34);
            importButton.Font = Theme.GetFont(8.5f, FontStyle.Bold);
            importButton.Location = new Point(152, 150);
            importButton.Click += (s, e) => ImportDefinitionsAsync();
            // This default text is only visible until an update or import replaces it through
            // SetUpdateBusy or a result message.
            updateStatus = Ui.Label("No update URL configured. Import a definitions file or publish your own HTTPS feed.", 8f, Theme.Muted, FontStyle.Regular);
            updateStatus.AutoSize = false;
            updateStatus.Location = new Point(20, 196);
            updateStatus.Height = 38;
            definitionsCard.Controls.Add(definitionsSummary);
            definitionsCard.Controls.Add(updateUrlLabel);
            definitionsCard.Controls.Add(updateUrlBox);
            definitionsCard.Controls.Add(checkUpdatesButton);
            definitionsCard.Controls.Add(importButton);
            definitionsCard.Controls.Add(updateStatus);
            definitionsCard.Resize += (s, e) =>
            {
                definitionsSummary.Width = Math.Max(120, definitionsCard.Width - 40);
                updateUrlBox.Width = Math.Max(120, definitionsCard.Width - 40);
                updateStatus.Width = Math.Max(120, definitionsCard.Width - 40);
            };
            AddCard(definitionsCard);

            // Windows integration
            windowsCard = NewCard("Windows integration", "Startup, tray behavior and data locations", 214);
            startWithWindowsRow = new SettingToggleRow("Start with Windows", "Launch AspisGuard automatically at sign-in", 58);
            // Windows startup is changed first, and the setting is stored only if that succeeds.
            // On failure the row is flipped back to its previous state, an error is shown, and the
            // stored flag keeps its old value.
            startWithWindowsRow.Toggled += row =>
            {
                if (syncing) return;
                bool enabled = row.Checked;
                if (!StartupRegistrar.SetEnabled(enabled))
                {
                    row.SetCheckedSilent(!enabled);
                    Dialogs.Error(FindForm(), "Startup", "Windows startup could not be updated.");
                    return;
                }
                SettingsStore.Current.StartWithWindows = enabled;
                SettingsStore.Save();
            };
            minimizeRow = new SettingToggleRow("Minimize to tray", "Keep protecting in the background when the window closes", 104);
            minimizeRow.Toggled += row =>
            {
                if (syncing) return;
                SettingsStore.Current.MinimizeToTray = row.Checked;
                SettingsStore.Save();
            };
            dataFolderButton = new FlatButton("Data folder", ButtonStyle.Ghost);
            dataFolderButton.Icon = AspisIcon.Folder;
            dataFolderButton.Size = new Size(116, 32);
            dataFolderButton.Font = Theme.GetFont(8.5f, FontStyle.Bold);
            dataFolderButton.Location = new Point(20, 164);
            // Both folder buttons go through OpenFolder, which creates the folder first if it does
            // not exist.
            dataFolderButton.Click += (s, e) => OpenFolder(AppPaths.Root);
            logsButton = new FlatButton("Logs", ButtonStyle.Ghost);
            logsButton.Icon = AspisIcon.File;
            logsButton.Size = new Size(88, 32);
            logsButton.Font = Theme.GetFont(8.5f, FontStyle.Bold);
            logsButton.Location = new Point(144, 164);
            logsButton.Click += (s, e) => OpenFolder(AppPaths.Logs);
            windowsCard.Controls.Add(startWithWindowsRow);
            windowsCard.Controls.Add(minimizeRow);
            windowsCard.Controls.Add(dataFolderButton);
            windowsCard.Controls.Add(logsButton);
            // Only the two toggle rows stretch. The folder buttons keep their fixed positions.
            windowsCard.Resize += (s, e) =>
            {
                ResizeToggleRow(startWithWindowsRow, windowsCard);
                ResizeToggleRow(minimizeRow, windowsCard);
            };
            AddCard(windowsCard);

            // About
            aboutCard = NewCard("About AspisGuard", "Native Windows security and PC care", 158);
            // The version text is fixed here and never updated, unlike aboutDefinitions, which is
            // refreshed on load and after successful updates.
            Label versionLabel = Ui.Label("AspisGuard 1.0.0  -  Security & PC Care", 9.5f, Theme.Text, FontStyle.Bold);
            versionLabel.AutoSize = false;
            versionLabel.Location = new Point(20, 60);
            versionLabel.Height = 20;
            versionLabel.Width = 500;
            Label engineLabel = Ui.Label("Signature and heuristic scanner, real-time File Shield, AES-256 quarantine vault and cleaner engine.", 8.25f, Theme.Muted, FontStyle.Regular);
            engineLabel.AutoSize = false;
            engineLabel.Location = new Point(20, 84);
            engineLabel.Width = 640;
            // The definitions line is rebuilt in LoadFromSettings and RefreshDefinitionLabels, so
            // this first value lasts only until then.
            aboutDefinitions = Ui.Label("Definitions: " + SignatureDatabase.Summary, 8.25f, Theme.Muted, FontStyle.Regular);
            aboutDefinitions.AutoSize = false;
            aboutDefinitions.Location = new Point(20, 108);
            aboutDefinitions.Width = 640;
            Label dataLabel = Ui.Label("Data: " + AppPaths.Root, 8f, Theme.Muted, FontStyle.Regular);
            dataLabel.AutoSize = false;
            dataLabel.Location = new Point(20, 130);
            dataLabel.Width = 640;
            dataLabel.AutoEllipsis = true;
            aboutCard.Controls.Add(versionLabel);
            aboutCard.Controls.Add(engineLabel);
            aboutCard.Controls.Add(aboutDefinitions);
            aboutCard.Controls.Add(dataLabel);
            aboutCard.Resize += (s, e) =>
            {
                versionLabel.Width = Math.Max(120, aboutCard.Width - 40);
                engineLabel.Width = Math.Max(120, aboutCard.Width - 40);
                aboutDefinitions.Width = Math.Max(120, aboutCard.Width - 40);
                dataLabel.Width = Math.Max(120, aboutCard.Width - 40);
            };
            AddCard(aboutCard);

            // Values are loaded before the first layout pass, and the subscription is added last,
            // once every control it updates exists.
            LoadFromSettings();
            LayoutCards();
            // EventHub is reached through its type name, so its event holds a reference to this
            // page until Shutdown removes the handler.
            EventHub.ProtectionChanged += OnProtectionChanged;
        }

        /// <summary>
        /// Reloads every control each time the page is shown, so changes made elsewhere while the
        /// page was hidden appear here.
        /// </summary>
        public override void OnActivated()
        {
            LoadFromSettings();
        }

        /// <summary>
        /// Unsubscribes the handler added in the constructor, so the event no longer reaches this
        /// page.
        /// </summary>
        public override void Shutdown()
        {
            EventHub.ProtectionChanged -= OnProtectionChanged;
        }

        /// <summary>
        /// ProtectionChanged may be raised from any thread. When the call is not on the UI thread
        /// it is marshalled with BeginInvoke, and a disposed page is skipped entirely.
        /// </summary>
        private void OnProtectionChanged()
        {
            if (IsDisposed) return;
            if (InvokeRequired)
            {
                // BeginInvoke can throw if the window handle is gone, for example while the page
                // is being disposed between the IsDisposed check and this call. Any such exception
                // is swallowed and the refresh is simply dropped.
                try
                {
                    BeginInvoke(new Action(RefreshProtectionRow));
                }
                catch
                {
                }
                return;
            }
            RefreshProtectionRow();
        }

        /// <summary>
        /// Shows the real running state of App.Realtime. The syncing flag makes the row's Toggled
        /// handler ignore this change instead of calling SetProtection again.
        /// </summary>
        private void RefreshProtectionRow()
        {
            syncing = true;
            realtimeRow.SetCheckedSilent(App.Realtime.IsRunning);
            syncing = false;
        }

        /// <summary>
        /// Builds an empty card with a title at y 16 and a subtitle at y 38, so each caller places
        /// its own content from about y 58 down. The fixed height passed in must leave room for
        /// that content. The width of 600 is only a starting value that LayoutCards replaces.
        /// </summary>
        private RoundedPanel NewCard(string title, string subtitle, int height)
        {
            RoundedPanel card = new RoundedPanel();
            card.FillColor = Theme.Card;
            card.BorderColor = Theme.BorderSoft;
            card.Radius = 12;
            card.Height = height;
            card.Width = 600;
            // The 14 pixel bottom margin is the vertical gap between stacked cards in the flow
            // panel.
            card.Margin = new Padding(0, 0, 0, 14);
            Label titleLabel = Ui.Label(title, 10.5f, Theme.Text, FontStyle.Bold);
            titleLabel.Location = new Point(20, 16);
            Label subtitleLabel = Ui.Label(subtitle, 8.25f, Theme.Muted, FontStyle.Regular);
            subtitleLabel.Location = new Point(21, 38);
            card.Controls.Add(titleLabel);
            card.Controls.Add(subtitleLabel);
            return card;
        }

        /// <summary>
        /// Cards appear in the flow panel in the order AddCard is called, and only cards added here
        /// are resized by LayoutCards.
        /// </summary>
        private void AddCard(RoundedPanel card)
        {
            cards.Add(card);
            body.Controls.Add(card);
        }

        /// <summary>
        /// Gives every card the same width, derived from the body's client width, with a floor of
        /// 520 pixels. When the body is narrower than that, horizontal overflow is allowed rather
        /// than squeezing the cards.
        /// </summary>
        private void LayoutCards()
        {
            if (body == null) return;
            // 22 pixels are reserved when the vertical scrollbar is visible and 4 when it is not.
            // For example, an 800 pixel client with the scrollbar gives 778, and a 500 pixel
            // client gives the 520 floor.
            int width = Math.Max(520, body.ClientSize.Width - (body.VerticalScroll.Visible ? 22 : 4));
            for (int i = 0; i < cards.Count; i++)
            {
                cards[i].Width = width;
            }
        }

        /// <summary>
        /// Stretches a row to the card width minus two 20 pixel margins, at least 200 pixels, and
        /// keeps its vertical position. A 778 pixel card gives a 738 pixel row at x 20.
        /// </summary>
        private void ResizeToggleRow(SettingToggleRow row, RoundedPanel card)
        {
            row.Width = Math.Max(200, card.Width - 40);
            row.Location = new Point(20, row.Top);
        }

        /// <summary>
        /// Pushes every stored value into the controls. The try/finally guarantees syncing is
        /// cleared even if a read throws, so the handlers are never left disabled.
        /// </summary>
        private void LoadFromSettings()
        {
            syncing = true;
            try
            {
                Settings settings = SettingsStore.Current;
                // The File Shield row reflects the live state of App.Realtime, not a stored
                // setting.
                realtimeRow.SetCheckedSilent(App.Realtime.IsRunning);
                autoQuarantineRow.SetCheckedSilent(settings.AutoQuarantine);
                archivesRow.SetCheckedSilent(settings.ScanArchives);
                notificationsRow.SetCheckedSilent(settings.Notifications);
                // Sensitivity is compared as an exact string. A stored value other than Low,
                // Balanced or High leaves all three segments inactive, while the description falls
                // back to the Balanced text.
                lowSegment.Active = settings.Sensitivity == "Low";
                balancedSegment.Active = settings.Sensitivity == "Balanced";
                highSegment.Active = settings.Sensitivity == "High";
                UpdateSensitivityDescription(settings.Sensitivity);
                scheduleRow.SetCheckedSilent(settings.ScheduledScanEnabled);
                // The label always shows two hour digits and zero minutes, for example 7 becomes
                // "07:00".
                scheduleHour = settings.ScheduledScanHour;
                hourLabel.Text = scheduleHour.ToString("00") + ":00";
                UpdateHourControls();
                // Stored exclusions are shown one per line, the same format SaveExclusions parses
                // back.
                exclusionsBox.Text = string.Join(Environment.NewLine, settings.Exclusions.ToArray());
                definitionsSummary.Text = "Installed: " + SignatureDatabase.Summary
                    + (string.IsNullOrEmpty(settings.LastUpdate) ? string.Empty : "  -  checked " + Theme.RelativeDate(settings.LastUpdate));
                updateUrlBox.Text = settings.UpdateUrl ?? string.Empty;
                aboutDefinitions.Text = "Definitions: " + SignatureDatabase.Summary;
                // The state reported by StartupRegistrar wins over the stored flag. When they
                // differ, the setting is corrected and saved before the row is shown.
                bool startupEnabled = StartupRegistrar.IsEnabled();
                if (settings.StartWithWindows != startupEnabled)
                {
                    settings.StartWithWindows = startupEnabled;
                    SettingsStore.Save();
                }
                startWithWindowsRow.SetCheckedSilent(startupEnabled);
                minimizeRow.SetCheckedSilent(settings.MinimizeToTray);
            }
            finally
            {
                syncing = false;
            }
        }

        /// <summary>
        /// Stores the chosen level and updates the segments and description directly, so no full
        /// reload is needed. It returns early while syncing, like the toggle handlers.
        /// </summary>
        private void SetSensitivity(string value)
        {
            if (syncing) return;
            SettingsStore.Current.Sensitivity = value;
            SettingsStore.Save();
            lowSegment.Active = value == "Low";
            balancedSegment.Active = value == "Balanced";
            highSegment.Active = value == "High";
            UpdateSensitivityDescription(value);
        }

        /// <summary>
        /// Low and High have their own texts. Every other value, including Balanced and
        /// unrecognized strings, gets the recommended text.
        /// </summary>
        private void UpdateSensitivityDescription(string value)
        {
            if (value == "Low")
            {
                sensitivityDescription.Text = "Only strong evidence is flagged. Fewer alerts, but weaker protection against new threats.";
                return;
            }
            if (value == "High")
            {
                sensitivityDescription.Text = "Aggressive behavior rules. Better against unknown malware, but more likely to flag packed or unusual utilities.";
                return;
            }
            sensitivityDescription.Text = "Recommended. Blocks clear threats and suspicious behavior with a low false-positive rate.";
        }

        /// <summary>
        /// Steps the hour by delta with wraparound and saves it at once. The two checks only handle
        /// a single step past either end.
        /// </summary>
        private void ChangeHour(int delta)
        {
            scheduleHour += delta;
            // Wraparound example: 0 minus 1 gives -1, which becomes 23, and 23 plus 1 gives 24,
            // which becomes 0.
            if (scheduleHour < 0) scheduleHour = 23;
            if (scheduleHour > 23) scheduleHour = 0;
            hourLabel.Text = scheduleHour.ToString("00") + ":00";
            SettingsStore.Current.ScheduledScanHour = scheduleHour;
            SettingsStore.Save();
        }

        /// <summary>
        /// Reads the enabled state from the store, so callers must save a new value there before
        /// calling. When disabled, the label is dimmed and both step buttons are disabled.
        /// </summary>
        private void UpdateHourControls()
        {
            bool enabled = SettingsStore.Current.ScheduledScanEnabled;
            hourMinus.Enabled = enabled;
            hourPlus.Enabled = enabled;
            hourLabel.ForeColor = enabled ? Theme.Text : Theme.Muted;
        }

        /// <summary>
        /// Parses the text box into a clean list and saves it, replacing the stored list
        /// completely.
        /// </summary>
        private void SaveExclusions()
        {
            List<string> exclusions = new List<string>();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Both Windows and bare line-feed endings are accepted, so pasted text from either
            // source splits into separate lines.
            string[] lines = exclusionsBox.Text.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.None);
            foreach (string line in lines)
            {
                string entry = line.Trim();
                // Blank lines are dropped, and duplicates are compared without regard to case. The
                // first spelling of an entry is kept, so "C:\Tools\*" followed by " c:\tools\* "
                // saves one entry.
                if (entry.Length != 0 && seen.Add(entry))
                {
                    exclusions.Add(entry);
                }
            }
            SettingsStore.Current.Exclusions = exclusions;
            SettingsStore.Save();
            // The box is rewritten with the normalized list, so the user sees exactly what was
            // stored, and the count in the status line matches it.
            exclusionsBox.Text = string.Join(Environment.NewLine, exclusions.ToArray());
            exclusionsStatus.Text = "Saved " + exclusions.Count + " exclusion(s).";
        }

        /// <summary>
        /// Runs the check on a worker thread and shows the result in updateStatus: success in the
        /// success colour, a failed result as a warning, and a thrown exception in the danger
        /// colour. After each await the page may already be disposed, so every UI update is guarded
        /// by IsDisposed.
        /// </summary>
        private async void CheckUpdatesAsync()
        {
            // The trimmed URL is stored before the check runs, so it persists even when the check
            // fails or throws.
            string url = updateUrlBox.Text.Trim();
            SettingsStore.Current.UpdateUrl = url;
            SettingsStore.Save();
            SetUpdateBusy(true, "Checking for definition updates ...");
            try
            {
                // Task.Run keeps the network work off the UI thread. The await resumes on the UI
                // thread, so the labels below can be set directly.
                UpdateResult result = await Task.Run(() => UpdateService.CheckForUpdates(url));
                if (IsDisposed) return;
                updateStatus.Text = result.Message;
                updateStatus.ForeColor = result.Success ? Theme.Success : Theme.Warning;
                if (result.Success) RefreshDefinitionLabels();
            }
            catch (Exception ex)
            {
                if (IsDisposed) return;
                updateStatus.Text = ex.Message;
                updateStatus.ForeColor = Theme.Danger;
            }
            finally
            {
                // Passing a null status re-enables the buttons without overwriting the result or
                // error text just written.
                if (!IsDisposed) SetUpdateBusy(false, null);
            }
        }

        /// <summary>
        /// The file picker is modal and owned by the page's form. Cancelling it returns before any
        /// busy state is set. The result is handled the same way as in CheckUpdatesAsync.
        /// </summary>
        private async void ImportDefinitionsAsync()
        {
            using (OpenFileDialog picker = new OpenFileDialog())
            {
                picker.Title = "Import definition file";
                picker.Filter = "Definition files (*.json)|*.json|All files (*.*)|*.*";
                // The using block keeps the dialog alive until the import completes, and disposes
                // it after that.
                if (picker.ShowDialog(FindForm()) != DialogResult.OK) return;
                string file = picker.FileName;
                SetUpdateBusy(true, "Importing definitions ...");
                try
                {
                    // The chosen path is captured in a local before the worker thread starts, so
                    // the import does not read the dialog from that thread.
                    UpdateResult result = await Task.Run(() => UpdateService.ImportFromFile(file));
                    if (IsDisposed) return;
                    updateStatus.Text = result.Message;
                    updateStatus.ForeColor = result.Success ? Theme.Success : Theme.Warning;
                    if (result.Success) RefreshDefinitionLabels();
                }
                catch (Exception ex)
                {
                    if (IsDisposed) return;
                    updateStatus.Text = ex.Message;
                    updateStatus.ForeColor = Theme.Danger;
                }
                finally
                {
                    if (!IsDisposed) SetUpdateBusy(false, null);
                }
            }
        }

        /// <summary>
        /// Rebuilds both definition labels in the same format as LoadFromSettings, from
        /// SignatureDatabase.Summary and the LastUpdate value stored in settings.
        /// </summary>
        private void RefreshDefinitionLabels()
        {
            Settings settings = SettingsStore.Current;
            definitionsSummary.Text = "Installed: " + SignatureDatabase.Summary
                + (string.IsNullOrEmpty(settings.LastUpdate) ? string.Empty : "  -  checked " + Theme.RelativeDate(settings.LastUpdate));
            aboutDefinitions.Text = "Definitions: " + SignatureDatabase.Summary;
        }

        /// <summary>
        /// Disables both update buttons while work runs, so a check and an import cannot be started
        /// over each other. The status text changes only when a non-empty message is passed.
        /// </summary>
        private void SetUpdateBusy(bool busy, string status)
        {
            checkUpdatesButton.Enabled = !busy;
            importButton.Enabled = !busy;
            checkUpdatesButton.Text = busy ? "Working ..." : "Check now";
            // A null or empty status leaves the current message and colour in place. This is how
            // the finally blocks keep the result text visible.
            if (!string.IsNullOrEmpty(status))
            {
                updateStatus.Text = status;
                updateStatus.ForeColor = Theme.Muted;
            }
        }

        /// <summary>
        /// Opens a folder in Explorer, creating it first if needed. Any failure, from creating the
        /// folder or from starting Explorer, is shown in an error dialog instead of being thrown.
        /// </summary>
        private void OpenFolder(string path)
        {
            try
            {
                if (!Directory.Exists(path)) Directory.CreateDirectory(path);
                // The path is wrapped in quotes so Explorer receives it as a single argument even
                // when it contains spaces.
                Process.Start("explorer.exe", "\"" + path + "\"");
            }
            catch (Exception ex)
            {
                Dialogs.Error(FindForm(), "Folder", ex.Message);
            }
        }
    }
}
