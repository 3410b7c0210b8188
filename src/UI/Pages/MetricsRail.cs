/*
 * Paints a rounded card with four equal-width status cells: threats blocked, files scanned, junk
 * cleaned and definitions. Each cell has an uppercase label, a small icon at the right end of the
 * label row, a large value and a muted subtext. SetData only stores the six inputs and requests a
 * repaint. OnPaint reads those fields on every paint. The threat flag switches the first cell's
 * value and icon to the danger colour.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace AspisGuard.UI.Pages
{
    /// <summary>Compact dashboard status band with equal-width status segments.</summary>
    internal class MetricsRail : RoundedPanel
    {
        /// <summary>
        /// When true, column 0 paints both its value and its icon in Theme.Danger instead of the
        /// default text and muted colours.
        /// </summary>
        private bool hasThreats;
        /// <summary>
        /// These defaults are what the rail shows until SetData is first called.
        /// </summary>
        private string threatsValue = "0", filesValue = "0", junkValue = "0 B";
        private string definitionsValue = "Built-in", definitionsSub = "1 hash - Oct 26";

        public MetricsRail()
        {
            FillColor = Theme.Card;
            BorderColor = Theme.BorderSoft;
            Radius = 12;
            Height = 104;
        }

        /// <summary>
        /// Invalidate only queues a repaint, so several calls before the next paint produce a
        /// single redraw. The strings are not checked for null here.
        /// </summary>
        public void SetData(string threats, bool threatState, string files, string junk, string definitionValue, string definitionSub)
        {
            threatsValue = threats;
            hasThreats = threatState;
            filesValue = files;
            junkValue = junk;
            definitionsValue = definitionValue;
            definitionsSub = definitionSub;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            const int padding = 24;
            const int labelY = 20;
            // Both sides lose 24px of padding and the rest is split four ways. For example, Width
            // 560 gives (560 - 48) / 4 = 128 per cell. Math.Max keeps the width at least 1 when
            // the control is narrower than its padding.
            float cellWidth = Math.Max(1f, (Width - padding * 2) / 4f);
            for (int column = 0; column < 4; column++)
            {
                float left = padding + cellWidth * column;
                // Dividers sit on the left edge of columns 1 to 3 and run from labelY to Height -
                // labelY, which is 20 to 84 at the default height of 104.
                if (column > 0)
                    using (var line = new Pen(Theme.BorderSoft, 1f))
                        e.Graphics.DrawLine(line, left, labelY, left, Height - labelY);

                // Text is indented 22px past a divider, except in the first column. The right edge
                // keeps a 16px gap before the next divider, except in the last column. With
                // cellWidth 128, column 1 gives left 152, textLeft 174, right 264 and iconLeft
                // 248.
                float textLeft = left + (column == 0 ? 0 : 22);
                float right = left + cellWidth - (column == 3 ? 0 : 16);
                float iconLeft = right - 16f;
                string label, value, subtext; AspisIcon icon; Color valueColor = Theme.Text;
                if (column == 0)
                {
                    label = "Threats blocked"; value = threatsValue; subtext = "Quarantined or blocked"; icon = AspisIcon.ShieldCheck;
                    if (hasThreats) valueColor = Theme.Danger;
                }
                else if (column == 1)
                {
                    label = "Files scanned"; value = filesValue; subtext = "Across all scans"; icon = AspisIcon.Scan;
                }
                else if (column == 2)
                {
                    label = "Junk cleaned"; value = junkValue; subtext = "Space reclaimed"; icon = AspisIcon.Cleaner;
                }
                else
                {
                    label = "Definitions"; value = definitionsValue; subtext = definitionsSub; icon = AspisIcon.Update;
                }

                // The label fills the space between its start and the icon, less an 8px gap, with
                // a floor of 30. In the example above that is 248 - 174 - 8 = 66.
                int labelWidth = Math.Max(30, (int)(iconLeft - textLeft - 8));
                TextRenderer.DrawText(e.Graphics, label.ToUpperInvariant(), Theme.GetFont(7.5f, FontStyle.Bold), new Rectangle((int)textLeft, labelY, labelWidth, 16), Theme.Muted, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                IconPainter.Draw(e.Graphics, icon, new RectangleF(iconLeft, labelY - 2, 16f, 16f), hasThreats && column == 0 ? Theme.Danger : Theme.Muted, 1.6f);
                // The value row starts at labelY + 20 and the subtext at labelY + 57. Both span
                // from textLeft to right with a 40px minimum width and end in an ellipsis when the
                // text is too long.
                TextRenderer.DrawText(e.Graphics, value, Theme.GetFont(19f, FontStyle.Bold), new Rectangle((int)textLeft, labelY + 20, (int)Math.Max(40, right - textLeft), 30), valueColor, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                TextRenderer.DrawText(e.Graphics, subtext, Theme.GetFont(8.25f, FontStyle.Regular), new Rectangle((int)textLeft, labelY + 57, (int)Math.Max(40, right - textLeft), 18), Theme.Muted, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
        }
    }
}
