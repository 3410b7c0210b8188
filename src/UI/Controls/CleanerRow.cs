/*
 * Draws one cleanup category over the rounded panel that RoundedPanel paints. The owning code
 * pushes state in through SetScanning, SetResult and SetCheckedSilent, and each of these only
 * stores the value and repaints. A user click flips the tick and raises CheckedChanged, while
 * SetCheckedSilent changes the tick without raising it. The right column shows that analysis is
 * running, that the category is not analyzed yet, or the result's size and file count.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using AspisGuard.Core;

namespace AspisGuard.UI
{
    /// <summary>
    /// One cleanup category: a tick box, its name and description, and the analyzed size on the
    /// right. Clicking anywhere on the row flips the tick.
    /// </summary>
    public class CleanerRow : RoundedPanel
    {
        private readonly CleanerCategory category;
        private bool ticked;
        private bool scanning;
        /// <summary>
        /// Null until SetResult supplies a value; null is painted as "Not analyzed".
        /// </summary>
        private CleanerCategoryResult result;

        public event EventHandler CheckedChanged;

        public CleanerRow(CleanerCategory category, bool ticked)
        {
            SetStyle(ControlStyles.StandardDoubleClick, false);
            this.category = category;
            this.ticked = ticked;
            FillColor = Theme.CardAlt;
            BorderColor = Theme.BorderSoft;
            Radius = 10;
            Size = new Size(500, 62);
            // An 8 px bottom margin separates stacked rows.
            Margin = new Padding(0, 0, 0, 8);
            Cursor = Cursors.Hand;
        }

        /// <summary>
        /// Read-only; the tick changes only through a click or SetCheckedSilent.
        /// </summary>
        public bool Checked
        {
            get { return ticked; }
        }

        public CleanerCategory Category
        {
            get { return category; }
        }

        public CleanerCategoryResult Result
        {
            get { return result; }
        }

        public void SetScanning(bool value)
        {
            scanning = value;
            Invalidate();
        }

        public void SetResult(CleanerCategoryResult value)
        {
            result = value;
            Invalidate();
        }

        /// <summary>
        /// For changes made from code: the row repaints, but CheckedChanged listeners are not
        /// called.
        /// </summary>
        public void SetCheckedSilent(bool value)
        {
            ticked = value;
            Invalidate();
        }

        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e);
            // The tick flips after base.OnClick, so Click handlers still see the old value and
            // CheckedChanged handlers see the new one.
            ticked = !ticked;
            Invalidate();
            if (CheckedChanged != null) CheckedChanged(this, EventArgs.Empty);
        }

        protected override void OnEnabledChanged(EventArgs e)
        {
            base.OnEnabledChanged(e);
            // A repaint is needed because the dimming in OnPaint depends on Enabled.
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // The base call paints the panel's rounded fill and border before the content is drawn
            // on top.
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // While the page is busy the row keeps its content but looks dimmed.
            double dim = Enabled ? 0 : 0.45;

            // An 18 px box at x = 16.5, centred vertically; the half pixel keeps its antialiased
            // edge crisp.
            RectangleF box = new RectangleF(16.5f, (Height - 18) / 2f, 18f, 18f);
            if (ticked)
            {
                Surface.FillRounded(g, box, 5f, Theme.Blend(Theme.Accent, FillColor, dim), Color.Empty);
                // The check glyph is inset 2.5 px on each side, so it is 13 px square.
                box.Inflate(-2.5f, -2.5f);
                IconPainter.Draw(g, AspisIcon.Check, box, Theme.Bg, 2.2f);
            }
            else
            {
                // The unticked outline blends 0.3 toward the fill, or 0.75 when the row is
                // disabled and the dimming adds 0.45.
                Surface.FillRounded(g, box, 5f, Theme.Card, Theme.Blend(Theme.Muted, FillColor, 0.3 + dim));
            }

            const int rightColumn = 150;
            int textLeft = 48;
            // For example, a 500 px row gives 500 - 48 - 150 - 16 = 286 px for the text. Narrow
            // rows keep at least 40 px.
            int textWidth = Math.Max(40, Width - textLeft - rightColumn - 16);
            Surface.Text(g, category.Name, Theme.GetFont(9.5f, FontStyle.Bold), new Rectangle(textLeft, 11, textWidth, 20), Theme.Blend(Theme.Text, FillColor, dim), TextFormatFlags.Left);
            Surface.Text(g, category.Description, Theme.GetFont(8.25f, FontStyle.Regular), new Rectangle(textLeft, 32, textWidth, 18), Theme.Blend(Theme.Muted, FillColor, dim), TextFormatFlags.Left);

            string main, sub = string.Empty;
            Color mainColor = Theme.Text;
            // Scanning takes precedence over an existing result. It leaves sub empty, so the
            // single line is centred vertically.
            if (scanning)
            {
                main = "Analyzing ...";
                mainColor = Theme.Muted;
            }
            else if (result == null)
            {
                main = "Not analyzed";
                mainColor = Theme.Muted;
                sub = "-";
            }
            else
            {
                main = SystemInfo.FormatBytes(result.Bytes);
                // The accent colour is used only when there is something to clean and the row is
                // ticked.
                if (result.Bytes > 0 && ticked) mainColor = Theme.AccentHover;
                // "#,##0" uses the current culture's group separator, so 1234 becomes "1,234
                // files" where that separator is a comma; exactly 1 reads "1 file".
                sub = result.Files.ToString("#,##0") + (result.Files == 1 ? " file" : " files");
            }
            // The right column is 150 px wide and ends 16 px from the right edge.
            Rectangle right = new Rectangle(Width - rightColumn - 16, 0, rightColumn, Height);
            // Sub is empty only in the scanning case, because both other branches set it.
            if (sub.Length == 0)
            {
                Surface.Text(g, main, Theme.GetFont(9.5f, FontStyle.Bold), right, Theme.Blend(mainColor, FillColor, dim), TextFormatFlags.Right);
            }
            else
            {
                Surface.Text(g, main, Theme.GetFont(9.5f, FontStyle.Bold), new Rectangle(right.X, 11, right.Width, 20), Theme.Blend(mainColor, FillColor, dim), TextFormatFlags.Right);
                Surface.Text(g, sub, Theme.GetFont(8f, FontStyle.Regular), new Rectangle(right.X, 32, right.Width, 18), Theme.Blend(Theme.Muted, FillColor, dim), TextFormatFlags.Right);
            }
        }
    }
}
