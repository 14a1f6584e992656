using System;
using System.Windows.Forms;
using DistributionPortal.Models.Constants;

namespace DistributionPortal
{
    internal static class Program
    {
        /// <summary>
        /// Starts the Distribution Portal: parses the command line, lays out the installer folders and shows the main form.
        /// When the hosted installer asks for it (Form.Tag "RequireRestart"), the portal starts again with the same arguments.
        /// </summary>
        [STAThread]
        private static void Main(string[] args)
        {
            var options = new CommandLineOptions(args);
            PathConstants.Initialize();

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            var mainForm = new MainForm();
            Application.Run(mainForm);

            if (Equals(mainForm.Tag, "RequireRestart"))
            {
                Application.Restart();
            }
        }
    }
}
