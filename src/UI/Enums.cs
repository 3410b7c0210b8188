/*
 * Two enumerations shared by the UI controls: AspisIcon names the glyphs a badge or button can
 * draw, and ButtonStyle selects a FlatButton's visual style.
 */
using System.Windows.Forms;

namespace AspisGuard.UI
{
    public enum AspisIcon
    {
        /// <summary>
        /// None is zero, so an unset AspisIcon field defaults to it.
        /// </summary>
        None = 0,
        Shield,
        ShieldCheck,
        Dashboard,
        Scan,
        Cleaner,
        Speed,
        Lock,
        Settings,
        Check,
        Warning,
        Trash,
        Restore,
        Folder,
        Update,
        File,
        Play,
        Close,
        X,
        Chevron,
        Dot,
        Startup,
        Gauge,
        Sparkle
    }

    public enum ButtonStyle
    {
        Primary = 0,
        Secondary,
        Ghost,
        Danger,
        Soft,
        Link
    }
}
