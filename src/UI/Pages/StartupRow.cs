/*
 * Builds a fixed-height card for one startup entry, showing an icon badge, its name, a shortened
 * command, a location and publisher line, an enable or disable button and an open-location button.
 * Colors, texts and the toggle button's caption are chosen once in the constructor from the
 * entry's Enabled flag. The row does not change the entry itself: its buttons only raise events
 * that pass the row to the owner, which reads Entry to act on it. LayoutRow right-aligns the
 * buttons and stretches the labels whenever the width changes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using AspisGuard.Core;

namespace AspisGuard.UI.Pages
{
    // StartupRow is a card for one startup entry, with an enable/disable button.
    internal class StartupRow : RoundedPanel
    {
        private readonly StartupEntry entry;

        private readonly Label nameLabel;
        private readonly Label commandLabel;
        private readonly Label metaLabel;
        private readonly FlatButton toggleButton;
        private readonly FlatButton openButton;
        private readonly IconBadge badge;
        private readonly ToolTip tooltip;

        /// <summary>
        /// Each handler receives this row; the owner gets the data through Entry.
        /// </summary>
        public event Action<StartupRow> DisableClicked;
        public event Action<StartupRow> EnableClicked;
        public event Action<StartupRow> OpenClicked;

        public StartupEntry Entry { get { return entry; } }

        public StartupRow(StartupEntry entry)
        {
            this.entry = entry;

            Height = 82;
            Width = 500;
            // Enabled entries use the alternate card fill and accent colors, disabled ones the
            // plain card with muted and warning tones.
            FillColor = entry.Enabled ? Theme.CardAlt : Theme.Card;
            BorderColor = Theme.BorderSoft;
            Radius = 10;
            Margin = new Padding(0, 0, 0, 8);

            badge = new IconBadge();
            badge.Icon = AspisIcon.Startup;
            badge.Accent = entry.Enabled ? Theme.Accent : Theme.Muted;
            badge.Location = new Point(16, 21);
            badge.Size = new Size(38, 38);
            badge.BackColor = Color.Transparent;

            nameLabel = Ui.Label(entry.Name, 9.5f, entry.Enabled ? Theme.Text : Theme.TextSoft, FontStyle.Bold);
            nameLabel.AutoSize = false;
            nameLabel.AutoEllipsis = true;
            nameLabel.Height = 20;
            nameLabel.Location = new Point(68, 12);

            commandLabel = Ui.Label(Theme.ShortPath(entry.Command, 130), 8.25f, Theme.Muted, FontStyle.Regular);
            commandLabel.AutoSize = false;
            commandLabel.AutoEllipsis = true;
            commandLabel.Height = 18;
            commandLabel.Location = new Point(68, 33);

            // For location L and publisher P the text is "L  -  P"; a disabled entry becomes
            // "Disabled and backed up  -  L  -  P". An empty publisher or "Unknown" is left out.
            string meta = entry.Location;
            if (!string.IsNullOrEmpty(entry.Publisher) && entry.Publisher != "Unknown")
                meta += "  -  " + entry.Publisher;
            if (!entry.Enabled)
                meta = "Disabled and backed up  -  " + meta;
            metaLabel = Ui.Label(meta, 7.75f, entry.Enabled ? Theme.Muted : Theme.Warning, FontStyle.Regular);
            metaLabel.AutoSize = false;
            metaLabel.AutoEllipsis = true;
            metaLabel.Height = 16;
            metaLabel.Location = new Point(68, 55);

            toggleButton = new FlatButton(entry.Enabled ? "Disable" : "Enable",
                entry.Enabled ? ButtonStyle.Ghost : ButtonStyle.Soft);
            toggleButton.Size = new Size(84, 32);
            toggleButton.Font = Theme.GetFont(8.25f, FontStyle.Bold);
            toggleButton.Click += delegate
            {
                // The event is picked from entry.Enabled at click time, not from the button
                // caption.
                if (entry.Enabled)
                {
                    if (DisableClicked != null) DisableClicked(this);
                }
                else
                {
                    if (EnableClicked != null) EnableClicked(this);
                }
            };

            // Icon-only button, so its text is empty.
            openButton = new FlatButton(string.Empty, ButtonStyle.Ghost);
            openButton.Icon = AspisIcon.Folder;
            openButton.Size = new Size(34, 32);
            openButton.Click += delegate { if (OpenClicked != null) OpenClicked(this); };

            Controls.Add(badge);
            Controls.Add(nameLabel);
            Controls.Add(commandLabel);
            Controls.Add(metaLabel);
            Controls.Add(toggleButton);
            Controls.Add(openButton);
            // Name and command labels may be cut off with an ellipsis, so their tooltips show the
            // full command.
            tooltip = new ToolTip();
            tooltip.SetToolTip(commandLabel, entry.Command);
            tooltip.SetToolTip(nameLabel, entry.Command);
            tooltip.SetToolTip(openButton, "Open file location");

            // Needed here because earlier resizes ran before the child controls existed.
            LayoutRow();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            LayoutRow();
        }

        private void LayoutRow()
        {
            // Setting Height and Width above fires OnResize while the labels are still null.
            if (nameLabel == null) return;
            int rightColumn = 132;
            // Text starts at x 68 and the buttons take about 132 pixels: at width 500 the labels
            // get 500-68-132-20 = 280; at width 300 the result, 80, is raised to 120.
            int available = Math.Max(120, Width - 68 - rightColumn - 20);
            nameLabel.Width = available;
            commandLabel.Width = available;
            metaLabel.Width = available;
            // At width 500 the open button sits at x 450 and the toggle at 450-6-84 = 360; y 25
            // centers the 32-pixel buttons in the 82-pixel row.
            openButton.Location = new Point(Width - 16 - openButton.Width, 25);
            toggleButton.Location = new Point(openButton.Left - 6 - toggleButton.Width, 25);
        }

        protected override void Dispose(bool disposing)
        {
            // The ToolTip is not in Controls, so base disposal would not release it.
            if (disposing && tooltip != null) tooltip.Dispose();
            base.Dispose(disposing);
        }
    }
}
