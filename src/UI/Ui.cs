/*
 * Factory helpers that build the labels, page header and text box styling the pages share. Each
 * label auto-sizes, has a transparent background, and uses a font from the Theme cache, so pages
 * never create fonts themselves.
 */
using System.Drawing;
using System.Windows.Forms;

namespace AspisGuard.UI
{
    /// <summary>Small factories for the labels, headers and text boxes every page uses.</summary>
    public static class Ui
    {
        public static Label Label(string text, float size, Color color)
        {
            return Label(text, size, color, FontStyle.Regular);
        }

        public static Label Label(string text, float size, Color color, FontStyle style)
        {
            Label label = new Label();
            label.Text = text;
            label.AutoSize = true;
            // Keeps "&" literal instead of turning it into an access-key underline, which is why a
            // title like "Startup & Speed" shows as written.
            label.UseMnemonic = false;
            label.ForeColor = color;
            label.BackColor = Color.Transparent;
            label.Font = Theme.GetFont(size, style);
            return label;
        }

        /// <summary>The title and subtitle block at the top of a page.</summary>
        public static Control PageHeader(string title, string subtitle)
        {
            // The header fills its table cell and places the 17 pt title at y 4 and the 9 pt
            // subtitle at y 38, inside the 68 px header row pages give it.
            Panel header = new Panel();
            header.Dock = DockStyle.Fill;
            header.BackColor = Theme.Bg;
            header.Margin = new Padding(0);
            Label titleLabel = Label(title, 17f, Theme.Text, FontStyle.Bold);
            titleLabel.Location = new Point(0, 4);
            Label subtitleLabel = Label(subtitle, 9f, Theme.Muted);
            subtitleLabel.Location = new Point(2, 38);
            header.Controls.Add(titleLabel);
            header.Controls.Add(subtitleLabel);
            return header;
        }

        public static void StyleTextBox(TextBox box)
        {
            box.BorderStyle = BorderStyle.FixedSingle;
            box.BackColor = Theme.BgSoft;
            box.ForeColor = Theme.Text;
            box.Font = Theme.GetFont(9f, FontStyle.Regular);
        }
    }
}
