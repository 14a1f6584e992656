using System;
using System.Drawing;
using System.Windows.Forms;

namespace RalsaVia.UI.Example
{
    /// <summary>
    /// Shows the installer plugin's update screen (PortalRequiresUpdateControl) in a window.
    /// Usage: UpdateScreen.exe &lt;installed version&gt; &lt;detected version&gt;
    /// Update starts Plugins/LFGet/LFGet.exe on the package "Plugins/RalsaVia &lt;detected version&gt;.exe" and closes the window; Exit closes it.
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            var form = new Form { Text = "RalsaVia update", ClientSize = new Size(640, 300), StartPosition = FormStartPosition.CenterScreen };
            form.Controls.Add(new PortalRequiresUpdateControl(args[0], args[1]) { Dock = DockStyle.Fill });
            Application.Run(form);
        }
    }
}
