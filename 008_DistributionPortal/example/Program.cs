using System;
using System.Drawing;
using System.Windows.Forms;

namespace DistributionPortal.Example
{
    /// <summary>
    /// The portal's WinForms building blocks on one form: an AutoSizingLabel, an LfLinkLabel that runs a command through
    /// AsyncProcess and shows its result as a toast, a rounded panel (ControlExtensions), and the same form mirrored by
    /// RtlConverter when started with "-rtl". Usage: PortalControls.exe [-rtl] [command]   (default command: "uname -a")
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            bool rtl = Array.IndexOf(args, "-rtl") >= 0;
            string command = args.Length > (rtl ? 1 : 0) ? args[args.Length - 1] : "uname -a";

            var form = new Form { Text = "Portal controls", ClientSize = new Size(520, 320) };
            var label = new AutoSizingLabel { Location = new Point(20, 20), Width = 300, Text = "An AutoSizingLabel grows to fit its text: the link below runs \"" + command + "\" through AsyncProcess and shows its exit code and output as a toast." };
            var link = new LfLinkLabel { Location = new Point(20, 110), AutoSize = true, Text = "Run the command" };
            var panel = new Panel { Location = new Point(340, 20), Size = new Size(160, 80) };
            panel.Paint += (s, e) =>
            {
                e.Graphics.FillRoundedRectangle(Brushes.LightSteelBlue, new Rectangle(0, 0, panel.Width - 1, panel.Height - 1), 12);
                e.Graphics.DrawRoundedRectangle(Pens.SteelBlue, new Rectangle(0, 0, panel.Width - 1, panel.Height - 1), 12);
            };
            link.LinkClicked += async (s, e) =>
            {
                string output = "";
                int space = command.IndexOf(' ');
                int exitCode = await AsyncProcess.RunProcessAsync(space < 0 ? command : command.Substring(0, space), space < 0 ? "" : command.Substring(space + 1), (o, d) => { if (d.Data != null) output += d.Data + " "; });
                form.Controls.RemoveByKey("run");
                form.ShowToastNotification("run", $"Exit code {exitCode}: {output}", exitCode == 0 ? ToastNotificationType.Success : ToastNotificationType.Error, "Run again", () => link.PerformClick());
                form.Controls["run"].Location = new Point(20, 150);
            };
            form.Controls.AddRange(new Control[] { label, link, panel });
            if (rtl)
            {
                RtlConverter.ConvertChildren(form);
            }
            Application.Run(form);
        }
    }
}
