/*
 * Shows one quarantined item as a rounded card with a severity pill, the threat name, a shortened
 * original path, a line giving quarantine time and size, and Restore and Delete buttons. The row
 * does not act on the entry itself. Each button click raises RestoreClicked or DeleteClicked with
 * the row as argument, so the owner can read Entry and call SetBusy while it works. LayoutRow
 * recomputes positions and widths at the end of construction and on every resize, which keeps the
 * buttons pinned to the right edge.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using AspisGuard.Core;

namespace AspisGuard.UI.Pages
{
    internal class QuarantineRow : RoundedPanel
    {
        private readonly QuarantineEntry entry;
        private readonly PillLabel severity;
        private readonly Label nameLabel;
        private readonly Label pathLabel;
        private readonly Label metaLabel;
        private readonly FlatButton restoreButton;
        private readonly FlatButton deleteButton;
        private readonly ToolTip tooltip;

        /// <summary>
        /// Handlers get the row itself rather than the entry, so they can also disable or remove
        /// this row.
        /// </summary>
        public event Action<QuarantineRow> RestoreClicked;
        public event Action<QuarantineRow> DeleteClicked;

        public QuarantineEntry Entry { get { return entry; } }

        public QuarantineRow(QuarantineEntry entry)
        {
            this.entry = entry;
            this.Height = 94;
            this.Width = 500;
            FillColor = Theme.CardAlt;
            BorderColor = Theme.BorderSoft;
            Radius = 10;
            this.Margin = new Padding(0, 0, 0, 8);

            severity = new PillLabel(entry.Severity.ToUpperInvariant(),
                                     Theme.SeverityColor(entry.Severity),
                                     Theme.SeveritySoft(entry.Severity));
            severity.Location = new Point(16, 14);

            nameLabel = Ui.Label(entry.ThreatName, 9.75F, Theme.Text, FontStyle.Bold);
            nameLabel.AutoSize = false;
            nameLabel.AutoEllipsis = true;
            nameLabel.Height = 20;
            nameLabel.Location = new Point(90, 12);

            // The label may show a shortened path; the tooltip set below shows the full
            // OriginalPath.
            pathLabel = Ui.Label(Theme.ShortPath(entry.OriginalPath, 120), 8.5F, Theme.TextSoft, FontStyle.Regular);
            pathLabel.AutoSize = false;
            pathLabel.AutoEllipsis = true;
            pathLabel.Height = 18;
            pathLabel.Location = new Point(16, 40);

            metaLabel = Ui.Label(Theme.DateTimeText(entry.QuarantinedUtc) + "  -  " + SystemInfo.FormatBytes(entry.Size),
                                 8F, Theme.Muted, FontStyle.Regular);
            metaLabel.AutoSize = false;
            metaLabel.AutoEllipsis = true;
            metaLabel.Height = 18;
            metaLabel.Location = new Point(16, 60);

            restoreButton = new FlatButton("Restore", ButtonStyle.Soft);
            restoreButton.Size = new Size(84, 30);
            restoreButton.Font = Theme.GetFont(8.25F, FontStyle.Bold);
            restoreButton.Click += delegate(object s, EventArgs e)
            {
                if (RestoreClicked != null)
                {
                    RestoreClicked(this);
                }
            };

            deleteButton = new FlatButton("Delete", ButtonStyle.Ghost);
            deleteButton.Size = new Size(68, 30);
            deleteButton.Font = Theme.GetFont(8.25F, FontStyle.Bold);
            deleteButton.Click += delegate(object s, EventArgs e)
            {
                if (DeleteClicked != null)
                {
                    DeleteClicked(this);
                }
            };

            this.Controls.Add(severity);
            this.Controls.Add(nameLabel);
            this.Controls.Add(pathLabel);
            this.Controls.Add(metaLabel);
            this.Controls.Add(restoreButton);
            this.Controls.Add(deleteButton);

            // The ToolTip is not added to Controls, so it is disposed separately in Dispose.
            tooltip = new ToolTip();
            tooltip.SetToolTip(pathLabel, entry.OriginalPath);
            tooltip.SetToolTip(metaLabel, entry.Reasons);
            // Runs after every child exists, because the widths depend on the sizes of the
            // severity pill and the buttons.
            LayoutRow();
        }

        public void SetBusy(bool busy)
        {
            restoreButton.Enabled = !busy;
            deleteButton.Enabled = !busy;
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            LayoutRow();
        }

        private void LayoutRow()
        {
            // Setting Height and Width in the constructor fires OnResize before the labels are
            // assigned, so LayoutRow returns early until then.
            if (nameLabel == null) return;
            // With the 84 and 68 pixel buttons this is 170. At width 500, the path and meta labels
            // get 500-32-170 = 298 pixels, never fewer than 80.
            int buttonArea = restoreButton.Width + deleteButton.Width + 18;
            nameLabel.Location = new Point(16 + severity.Width + 10, 12);
            nameLabel.Width = Math.Max(80, this.Width - 32 - buttonArea - severity.Width - 10);
            pathLabel.Width = Math.Max(80, this.Width - 32 - buttonArea);
            metaLabel.Width = Math.Max(80, this.Width - 32 - buttonArea);
            // At width 500, Delete sits at x=416, and Restore sits 6 pixels to its left at x=326.
            deleteButton.Location = new Point(this.Width - 16 - deleteButton.Width, 32);
            restoreButton.Location = new Point(deleteButton.Left - 6 - restoreButton.Width, 32);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && tooltip != null) tooltip.Dispose();
            base.Dispose(disposing);
        }
    }
}
