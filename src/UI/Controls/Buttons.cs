/*
 * Three owner-drawn controls built on PaintedControl. Each one tracks hover and press through a
 * HoverState and repaints itself in OnPaint using Theme colours and Surface helpers. FlatButton
 * chooses fill, border and text colours from its style and from the enabled, pressed and hover
 * state, then centres an optional icon together with its text. SegmentButton and NavButton expose
 * Active, whose setter invalidates the control so the highlight redraws at once.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace AspisGuard.UI
{
    /// <summary>A flat, rounded button in one of the ButtonStyle looks, with an optional icon.</summary>
    public class FlatButton : PaintedControl
    {
        /// <summary>
        /// Fixed at construction; it decides which colour branch OnPaint takes.
        /// </summary>
        private readonly ButtonStyle style;
        private readonly HoverState state;
        private AspisIcon icon;

        public FlatButton(string text, ButtonStyle style)
        {
            // With standard double-click turned off, a quick second click is handled as another
            // click rather than as a double-click.
            SetStyle(ControlStyles.StandardDoubleClick, false);
            this.style = style;
            state = new HoverState(this);
            Text = text;
            Font = Theme.GetFont(9f, FontStyle.Bold);
            Size = new Size(110, 36);
            Cursor = Cursors.Hand;
        }

        /// <summary>Drawn left of the text, or centred when the text is empty.</summary>
        public AspisIcon Icon
        {
            get { return icon; }
            // Setting the icon repaints, because the icon is drawn by hand in OnPaint.
            set { icon = value; Invalidate(); }
        }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            // The text is painted manually, so a new text needs a repaint.
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // The colour behind the control, which the Ghost style blends with so that it tints
            // whatever it sits on.
            Color under = Surface.Under(this);
            // Styles that leave fill or border as Color.Empty pass that value on to FillRounded.
            // Link never sets either one.
            Color fill = Color.Empty, border = Color.Empty, fore;
            bool hot = state.Hover, down = state.Pressed;
            switch (style)
            {
                case ButtonStyle.Secondary:
                    // Each ternary chain checks disabled first, then pressed, then hover, then the
                    // resting state.
                    fill = !Enabled ? Theme.Card : down ? Theme.Border : hot ? Theme.CardHover : Theme.CardAlt;
                    border = Enabled ? Theme.Border : Theme.BorderSoft;
                    fore = Enabled ? Theme.Text : Theme.Muted;
                    break;
                case ButtonStyle.Ghost:
                    if (Enabled && (hot || down))
                    {
                        // Pressed uses solid CardHover. Hover blends the colour under the control
                        // with CardHover, so the ghost tints what is behind it.
                        fill = down ? Theme.CardHover : Theme.Blend(under, Theme.CardHover, 0.6);
                        border = Theme.Border;
                    }
                    fore = !Enabled ? Theme.Blend(Theme.Muted, under, 0.35) : hot ? Theme.Text : Theme.TextSoft;
                    break;
                case ButtonStyle.Danger:
                    // Danger draws no border, only a fill that darkens when pressed and moves
                    // toward Danger on hover.
                    fill = !Enabled ? Theme.DangerSoft : down ? Theme.Blend(Theme.DangerDark, Color.Black, 0.2) : hot ? Theme.Blend(Theme.DangerDark, Theme.Danger, 0.4) : Theme.DangerDark;
                    fore = Enabled ? Color.White : Theme.Muted;
                    break;
                case ButtonStyle.Soft:
                    fill = !Enabled ? Theme.Card : down ? Theme.Blend(Theme.AccentSoft, Theme.Accent, 0.25) : hot ? Theme.Blend(Theme.AccentSoft, Theme.Accent, 0.14) : Theme.AccentSoft;
                    border = Enabled ? Color.Empty : Theme.BorderSoft;
                    fore = !Enabled ? Theme.Muted : hot ? Theme.AccentHover : Theme.Accent;
                    break;
                case ButtonStyle.Link:
                    fore = !Enabled ? Theme.Muted : down ? Theme.AccentDark : hot ? Theme.AccentHover : Theme.Accent;
                    break;
                default:
                    // The default branch covers every style not listed above, giving a solid
                    // accent fill with text in the background colour.
                    fill = !Enabled ? Theme.CardHover : down ? Theme.AccentDark : hot ? Theme.AccentHover : Theme.Accent;
                    fore = Enabled ? Theme.Bg : Theme.Muted;
                    break;
            }

            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The half-pixel inset keeps the antialiased one-pixel border inside the control's
            // bounds.
            Surface.FillRounded(g, new RectangleF(0.5f, 0.5f, Width - 1f, Height - 1f), 8f, fill, border);

            const int iconSize = 16, gap = 7;
            bool hasIcon = icon != AspisIcon.None;
            bool hasText = !string.IsNullOrEmpty(Text);
            int textWidth = hasText ? TextRenderer.MeasureText(Text, Font, Size.Empty, TextFormatFlags.NoPadding | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix).Width : 0;
            // For example, an icon with 60 px of text gives 16 + 7 + 60 = 83, so in a 110 px
            // button x is (110 - 83) / 2 = 13.
            int contentWidth = (hasIcon ? iconSize : 0) + (hasIcon && hasText ? gap : 0) + textWidth;
            // The floor of 6 means content wider than the button starts 6 px in and is cut off on
            // the right instead of starting off the left edge.
            int x = Math.Max(6, (Width - contentWidth) / 2);
            if (hasIcon)
            {
                IconPainter.Draw(g, icon, new RectangleF(x, (Height - iconSize) / 2f, iconSize, iconSize), fore, 1.7f);
                // The text starts after the icon and the gap.
                x += iconSize + gap;
            }
            // The text box keeps a 4 px right margin and is never narrower than 1 px.
            if (hasText)
                Surface.Text(g, Text, Font, new Rectangle(x, 0, Math.Max(1, Width - x - 4), Height), fore, TextFormatFlags.Left);
        }
    }

    /// <summary>One choice of a segmented selector; Active shows the accent look.</summary>
    public class SegmentButton : PaintedControl
    {
        private readonly HoverState state;
        private bool active;

        public SegmentButton(string text)
        {
            SetStyle(ControlStyles.StandardDoubleClick, false);
            state = new HoverState(this);
            Text = text;
            Font = Theme.GetFont(8.75f, FontStyle.Bold);
            Size = new Size(96, 34);
            Cursor = Cursors.Hand;
        }

        public bool Active
        {
            get { return active; }
            set { active = value; Invalidate(); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Active overrides hover, so an active segment does not change on mouse-over.
            Color fill = active ? Theme.AccentSoft : state.Hover ? Theme.CardHover : Theme.CardAlt;
            Color border = active ? Theme.Accent : Theme.BorderSoft;
            // Disabling changes only the text colour; fill and border still follow the active and
            // hover state.
            Color fore = !Enabled ? Theme.Muted : active ? Theme.AccentHover : state.Hover ? Theme.Text : Theme.TextSoft;
            Surface.FillRounded(g, new RectangleF(0.5f, 0.5f, Width - 1f, Height - 1f), 8f, fill, border);
            // Centred inside a 4 px padding on each side.
            Surface.Text(g, Text, Font, new Rectangle(4, 0, Width - 8, Height), fore, TextFormatFlags.HorizontalCenter);
        }
    }

    /// <summary>A sidebar navigation entry with an icon; Active marks the page shown.</summary>
    public class NavButton : PaintedControl
    {
        private readonly HoverState state;
        private readonly AspisIcon icon;
        private bool active;

        public NavButton(string text, AspisIcon icon)
        {
            SetStyle(ControlStyles.StandardDoubleClick, false);
            state = new HoverState(this);
            this.icon = icon;
            Text = text;
            Size = new Size(204, 40);
            Cursor = Cursors.Hand;
        }

        public bool Active
        {
            get { return active; }
            set { active = value; Invalidate(); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The background is drawn only when the entry is active or hovered, so idle entries
            // show the sidebar behind them.
            if (active || state.Hover)
                Surface.FillRounded(g, new RectangleF(0, 0, Width, Height), 8f, active ? Theme.AccentSoft : Theme.CardAlt, Color.Empty);
            // The active marker is a 3 px bar on the left, inset 11 px at the top and bottom; at a
            // height of 40 it is 18 px tall.
            if (active)
                Surface.FillRounded(g, new RectangleF(0, 11, 3, Height - 22), 1.5f, Theme.Accent, Color.Empty);
            Color iconColor = active ? Theme.Accent : state.Hover ? Theme.TextSoft : Theme.Muted;
            Color fore = active || state.Hover ? Theme.Text : Theme.TextSoft;
            // An 18 px icon at x = 16, centred vertically. The text starts at 46, past the icon.
            IconPainter.Draw(g, icon, new RectangleF(16, (Height - 18) / 2f, 18, 18), iconColor, 1.7f);
            // The label turns bold only on the active entry.
            Surface.Text(g, Text, Theme.GetFont(9.25f, active ? FontStyle.Bold : FontStyle.Regular), new Rectangle(46, 0, Width - 52, Height), fore, TextFormatFlags.Left);
        }
    }
}
