using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace AspisGuard.UI
{
    /// <summary>An on/off switch; a user's click flips it and raises CheckedChanged.</summary>
    public class ToggleSwitch : PaintedControl
    {
        private readonly HoverState state;
        private bool isChecked;

        public event EventHandler CheckedChanged;

        public ToggleSwitch()
        {
            SetStyle(ControlStyles.StandardDoubleClick, false);
            state = new HoverState(this);
            Size = new Size(44, 24);
            Cursor = Cursors.Hand;
        }

        public bool Checked
        {
            get { return isChecked; }
        }

        /// <summary>Shows a state without raising CheckedChanged.</summary>
        public void SetCheckedSilent(bool value)
        {
            isChecked = value;
            Invalidate();
        }

        protected override void OnClick(EventArgs e)
        {
            isChecked = !isChecked;
            Invalidate();
            base.OnClick(e);
            if (CheckedChanged != null) CheckedChanged(this, EventArgs.Empty);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Color track = isChecked ? (state.Hover ? Theme.AccentHover : Theme.Accent) : (state.Hover ? Theme.CardHover : Theme.Border);
            Color knob = isChecked ? Color.White : Theme.TextSoft;
            if (!Enabled)
            {
                track = Theme.Blend(track, Surface.Under(this), 0.55);
                knob = Theme.Blend(knob, Surface.Under(this), 0.55);
            }
            float h = Height - 1f;
            Surface.FillRounded(g, new RectangleF(0.5f, 0.5f, Width - 1f, h), h / 2f, track, Color.Empty);
            float d = h - 6f;
            float x = isChecked ? Width - 3.5f - d : 3.5f;
            using (SolidBrush brush = new SolidBrush(knob))
                g.FillEllipse(brush, x, 3.5f, d, d);
        }
    }

    /// <summary>A settings line: title and subtitle on the left, a ToggleSwitch on the right.</summary>
    public class SettingToggleRow : PaintedControl
    {
        private readonly ToggleSwitch toggle;
        private readonly string title;
        private readonly string subtitle;

        public event Action<SettingToggleRow> Toggled;

        public SettingToggleRow(string title, string subtitle, int top)
        {
            this.title = title;
            this.subtitle = subtitle;
            toggle = new ToggleSwitch();
            toggle.CheckedChanged += delegate { if (Toggled != null) Toggled(this); };
            Controls.Add(toggle);
            Location = new Point(20, top);
            Size = new Size(560, 40);
        }

        public bool Checked
        {
            get { return toggle.Checked; }
        }

        public void SetCheckedSilent(bool value)
        {
            toggle.SetCheckedSilent(value);
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            if (toggle != null) toggle.Location = new Point(Width - toggle.Width, (Height - toggle.Height) / 2);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            int width = Math.Max(1, Width - toggle.Width - 16);
            Surface.Text(e.Graphics, title, Theme.GetFont(9.25f, FontStyle.Bold), new Rectangle(0, 0, width, 20), Theme.Text, TextFormatFlags.Left);
            Surface.Text(e.Graphics, subtitle, Theme.GetFont(8.25f, FontStyle.Regular), new Rectangle(0, 21, width, 18), Theme.Muted, TextFormatFlags.Left);
        }
    }
}
