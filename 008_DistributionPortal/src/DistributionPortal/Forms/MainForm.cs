using System.Drawing;
using System.Windows.Forms;
using RalsaVia.UI;

namespace DistributionPortal
{
    /// <summary>
    /// The portal's main window. It hosts the installer plugin, which sets Tag to "RequireRestart" when the portal must restart.
    /// </summary>
    internal class MainForm : Form
    {
        public MainForm()
        {
            Text = Properties.Resources.RalsaVia;
            Icon = Properties.Resources.LFInstaller;
            ClientSize = new Size(1024, 700);
            StartPosition = FormStartPosition.CenterScreen;
            Controls.Add(new RalsaViaWebControl { Dock = DockStyle.Fill });
        }
    }
}
