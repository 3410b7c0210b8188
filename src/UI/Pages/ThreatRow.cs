/*
 * Shows one detected threat as a rounded card with a severity pill, name, shortened path, reasons
 * and three action buttons. The buttons do no work themselves: each raises an event carrying the
 * row, and the owning page decides what to do and can call SetBusy while it works. LayoutRow
 * recomputes widths and right-aligns the buttons whenever the row is resized. QuarantineHelper
 * wraps QuarantineManager.Quarantine, marks the threat only on success and returns the result with
 * any error text.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using AspisGuard.Core;

namespace AspisGuard.UI.Pages
{
    /// <summary>
    /// Result of QuarantineHelper.Run; Error is whatever text QuarantineManager handed back through
    /// its out parameter.
    /// </summary>
    internal class QuarantineOutcome
    {
        public bool Ok;
        public string Error;
    }

    internal static class QuarantineHelper
    {
        /// <summary>
        /// Changes the ThreatInfo it is given: Quarantined becomes true only when the manager
        /// reports success, and on failure the flag keeps its earlier value.
        /// </summary>
        public static QuarantineOutcome Run(ThreatInfo threat)
        {
            string error;
            bool ok = QuarantineManager.Quarantine(threat, out error);
            if (ok)
            {
                threat.Quarantined = true;
            }
            return new QuarantineOutcome { Ok = ok, Error = error };
        }
    }

    internal class ThreatRow : RoundedPanel
    {
        private readonly ThreatInfo threat;
        private readonly PillLabel severity;
        private readonly Label nameLabel;
        private readonly Label pathLabel;
        private readonly Label reasonLabel;
        private readonly FlatButton quarantineButton;
        private readonly FlatButton deleteButton;
        private readonly FlatButton ignoreButton;
        private readonly ToolTip tooltip;

        public event Action<ThreatRow> QuarantineClicked;
        public event Action<ThreatRow> DeleteClicked;
        public event Action<ThreatRow> IgnoreClicked;

        public ThreatInfo Threat { get { return threat; } }

        /// <summary>
        /// Sizes set here are only a starting point; LayoutRow, called at the end and again on
        /// every resize, sets the final label widths and button positions.
        /// </summary>
        public ThreatRow(ThreatInfo threat)
        {
            this.threat = threat;
            Height = 94;
            Width = 500;
            FillColor = Theme.CardAlt;
            BorderColor = Theme.BorderSoft;
            Radius = 10;
            Margin = new Padding(0, 0, 0, 8);

            Color sevColor = Theme.SeverityColor(threat.Severity);
            severity = new PillLabel(
                threat.Severity.ToUpperInvariant(),
                sevColor,
                Theme.SeveritySoft(threat.Severity));
            severity.Location = new Point(16, 14);

            nameLabel = Ui.Label(threat.Name, 9.75f, Theme.Text, FontStyle.Bold);
            nameLabel.AutoSize = false;
            nameLabel.AutoEllipsis = true;
            nameLabel.Location = new Point(90, 12);
            nameLabel.Height = 20;

            pathLabel = Ui.Label(Theme.ShortPath(threat.Path, 120), 8.5f, Theme.TextSoft);
            pathLabel.AutoSize = false;
            pathLabel.AutoEllipsis = true;
            pathLabel.Location = new Point(16, 40);
            pathLabel.Height = 18;

            reasonLabel = Ui.Label(threat.Reasons, 8.0f, Theme.Muted);
            reasonLabel.AutoSize = false;
            reasonLabel.AutoEllipsis = true;
            reasonLabel.Location = new Point(16, 60);
            reasonLabel.Height = 18;

            quarantineButton = new FlatButton("Quarantine", ButtonStyle.Soft);
            quarantineButton.Size = new Size(98, 30);
            quarantineButton.Font = Theme.GetFont(8.25f, FontStyle.Bold);
            // The row passes itself to the handler, so one handler can serve every row; with no
            // subscriber, the click does nothing.
            quarantineButton.Click += delegate {
                if (QuarantineClicked != null) QuarantineClicked(this);
            };

            deleteButton = new FlatButton("Delete", ButtonStyle.Ghost);
            deleteButton.Size = new Size(66, 30);
            deleteButton.Font = Theme.GetFont(8.25f, FontStyle.Bold);
            deleteButton.Click += delegate {
                if (DeleteClicked != null) DeleteClicked(this);
            };

            ignoreButton = new FlatButton("Ignore", ButtonStyle.Ghost);
            ignoreButton.Size = new Size(60, 30);
            ignoreButton.Font = Theme.GetFont(8.25f, FontStyle.Bold);
            ignoreButton.Click += delegate {
                if (IgnoreClicked != null) IgnoreClicked(this);
            };

            Controls.Add(severity);
            Controls.Add(nameLabel);
            Controls.Add(pathLabel);
            Controls.Add(reasonLabel);
            Controls.Add(quarantineButton);
            Controls.Add(deleteButton);
            Controls.Add(ignoreButton);

            tooltip = new ToolTip();
            // The labels show shortened or ellipsized text, so the tooltips carry the full path
            // and reasons.
            tooltip.SetToolTip(pathLabel, threat.Path);
            tooltip.SetToolTip(reasonLabel, threat.Reasons);

            LayoutRow();
        }

        /// <summary>
        /// Turns all three buttons on or off together, so the caller can block further clicks on
        /// this row while an action runs.
        /// </summary>
        public void SetBusy(bool busy)
        {
            quarantineButton.Enabled = !busy;
            deleteButton.Enabled = !busy;
            ignoreButton.Enabled = !busy;
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            LayoutRow();
        }

        private void LayoutRow()
        {
            // Setting Height and Width in the constructor fires OnResize before the child controls
            // exist, so layout is skipped until they are created.
            if (nameLabel == null) return;
            // Worked example: the buttons give 98+66+60+20=244. At Width 500 the text area is
            // 500-32-244-10=214, and the name gets 214 minus the pill width minus 10.
            int totalBtn = quarantineButton.Width + deleteButton.Width + ignoreButton.Width + 20;
            int nameMax = Math.Max(120, Width - 32 - totalBtn - 10);
            nameLabel.Location = new Point(16 + severity.Width + 10, 12);
            nameLabel.Width = Math.Max(80, nameMax - severity.Width - 10);
            pathLabel.Width = Math.Max(80, Width - 32 - totalBtn - 10);
            reasonLabel.Width = Math.Max(80, Width - 32 - totalBtn - 10);

            // Buttons are placed right to left. At Width 500: Ignore at x=424, Delete at
            // 424-4-66=354, Quarantine at 354-6-98=250.
            ignoreButton.Location = new Point(Width - 16 - ignoreButton.Width, 32);
            deleteButton.Location = new Point(ignoreButton.Left - 4 - deleteButton.Width, 32);
            quarantineButton.Location = new Point(deleteButton.Left - 6 - quarantineButton.Width, 32);
        }

        protected override void Dispose(bool disposing)
        {
            // The ToolTip is not in Controls, so the base Dispose would not release it; it is
            // disposed here by hand.
            if (disposing && tooltip != null) tooltip.Dispose();
            base.Dispose(disposing);
        }
    }
}
