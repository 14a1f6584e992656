using System;
using System.Windows.Forms;
using DistributionPortal.Models.Constants;
using DistributionPortal.Services;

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
            // Both calls must run before the first window is created.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Errors of the portal's services and unhandled exceptions are shown to the user.
            var logger = new LoggerService();
            ApplicationErrorService.SubscribeToErrorOccurred((sender, e) =>
            {
                // Errors reported by the logger service itself are not logged again, so a failing
                // logger cannot feed back into itself.
                if (e.ServiceType != typeof(ILoggerService))
                {
                    logger.LogError(e.Exception, e.Message);
                }
                MessageBox.Show(e.Message, Properties.Resources.RalsaVia, MessageBoxButtons.OK, MessageBoxIcon.Error);
            });
            // Unhandled exceptions on the UI thread go through the same path: logged and shown in
            // a message box.
            Application.ThreadException += (sender, e) => ApplicationErrorService.OnErrorOccurred(new ApplicationErrorEventArgs(typeof(Program), e.Exception.Message, e.Exception));

            var options = new CommandLineOptions(args);
            PathConstants.Initialize();

            // The installer's offline setting (the value its APIKeyService keeps under the portal's key) also keeps the portal offline.
            var registry = new RegistryService(logger);
            // The |= operator can only switch offline on. A command-line offline flag stays set,
            // and only the exact registry value "1" adds it.
            options.IsOffline |= registry.GetRegistryValue(@"Software\Obnevio\DistributionPortal", "offline") == "1";
            logger.LogMessage($"Distribution Portal started: environment {options.ManifestExecutionContext}, offline {options.IsOffline}.");

            var mainForm = new MainForm();
            Application.Run(mainForm);

            if (Equals(mainForm.Tag, "RequireRestart"))
            {
                logger.LogMessage("The installer asked for a restart.");
                Application.Restart();
            }
        }
    }
}
