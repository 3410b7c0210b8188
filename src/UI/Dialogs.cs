using System;
using System.Drawing;
using System.Windows.Forms;

namespace AspisGuard.UI
{
    /// <summary>Themed modal dialogs.</summary>
    public static class Dialogs
    {
        /// <summary>Asks before an action; true only when the action button is pressed.</summary>
        public static bool Confirm(IWin32Window owner, string title, string message, string actionText, bool danger)
        {
            return Show(owner, title, message, actionText, "Cancel", danger ? ButtonStyle.Danger : ButtonStyle.Primary, danger ? AspisIcon.Warning : AspisIcon.ShieldCheck, danger ? Theme.Danger : Theme.Accent);
        }

        public static void Error(IWin32Window owner, string title, string message)
        {
            Show(owner, title, message, "OK", null, ButtonStyle.Secondary, AspisIcon.Warning, Theme.Danger);
        }

        public static void Info(IWin32Window owner, string title, string message)
        {
            Show(owner, title, message, "OK", null, ButtonStyle.Primary, AspisIcon.Check, Theme.Accent);
        }

        private static bool Show(IWin32Window owner, string title, string message, string actionText, string cancelText, ButtonStyle actionStyle, AspisIcon icon, Color accent)
        {
            using (Form form = new Form())
            {
                form.Text = title;
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.StartPosition = owner != null ? FormStartPosition.CenterParent : FormStartPosition.CenterScreen;
                form.MinimizeBox = false;
                form.MaximizeBox = false;
                form.ShowInTaskbar = owner == null;
                form.BackColor = Theme.Card;
                form.ForeColor = Theme.Text;
                form.Font = Theme.GetFont(9f, FontStyle.Regular);
                Theme.ApplyDarkTitleBar(form);

                IconBadge badge = new IconBadge();
                badge.Icon = icon;
                badge.Accent = accent;
                badge.Size = new Size(38, 38);
                badge.Location = new Point(22, 22);
                Label titleLabel = Ui.Label(title, 11f, Theme.Text, FontStyle.Bold);
                titleLabel.Location = new Point(74, 22);
                Label messageLabel = Ui.Label(message ?? string.Empty, 9f, Theme.TextSoft);
                messageLabel.AutoSize = false;
                messageLabel.Size = TextRenderer.MeasureText(messageLabel.Text, messageLabel.Font, new Size(380, 0), TextFormatFlags.WordBreak);
                messageLabel.Width = 380;
                messageLabel.Location = new Point(74, 50);
                form.Controls.Add(badge);
                form.Controls.Add(titleLabel);
                form.Controls.Add(messageLabel);

                int buttonsTop = Math.Max(110, messageLabel.Height + 74);
                form.ClientSize = new Size(480, buttonsTop + 58);
                FlatButton action = new FlatButton(actionText, actionStyle);
                action.Size = new Size(112, 34);
                action.Location = new Point(form.ClientSize.Width - 22 - action.Width, buttonsTop);
                action.Click += delegate { form.DialogResult = DialogResult.OK; };
                form.Controls.Add(action);
                if (cancelText != null)
                {
                    FlatButton cancel = new FlatButton(cancelText, ButtonStyle.Ghost);
                    cancel.Size = new Size(96, 34);
                    cancel.Location = new Point(action.Left - 8 - cancel.Width, buttonsTop);
                    cancel.Click += delegate { form.DialogResult = DialogResult.Cancel; };
                    form.Controls.Add(cancel);
                }
                return form.ShowDialog(owner) == DialogResult.OK;
            }
        }
    }
}
