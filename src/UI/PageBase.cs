using System.Windows.Forms;

namespace AspisGuard.UI
{
    /// <summary>A page shown in MainForm's content area.</summary>
    public class PageBase : UserControl
    {
        public PageBase(AppContext app)
        {
            App = app;
            Dock = DockStyle.Fill;
            BackColor = Theme.Bg;
            DoubleBuffered = true;
        }

        public AppContext App { get; private set; }

        public virtual void OnActivated() { }
        public virtual void OnDeactivated() { }
        public virtual void Shutdown() { }
    }
}
