/*
 * Reads a semicolon-separated list of Windows feature names from the first command-line argument
 * and checks each one through a single online DISM session. It then enables all features that are
 * not yet installed in one call and reports the outcome through the process exit code.
 * DismApi.Initialize comes first, and Shutdown runs in the finally block, so DISM is released even
 * after a failure.
 */
using RalsaVia;
using Microsoft.Dism;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;


namespace WindowsFeatureHelper
{
    /// <summary>
    /// Helper app to enable Windows features through DISM
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Main entry point
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Resource-based messages on this thread, such as .NET exception text, are looked up
            // for the invariant culture rather than the user's language.
            Thread.CurrentThread.CurrentUICulture = CultureInfo.InvariantCulture;

            LoggerService logger = new LoggerService();

            try
            {
                DismApi.Initialize(DismLogLevel.LogErrorsWarningsInfo);

                bool rebootRequired = false;
                string[] commands = Environment.GetCommandLineArgs();
                // Index 0 holds the executable path, so a length of 1 means no arguments were
                // given; the run then ends with exit code 0.
                if (commands.Length == 1)
                {
                    logger.LogMessage("This application is not intended for direct execution.");
                }
                else
                {
                    // Only the first argument is used. For example, "A;B;;C" yields A, B and C,
                    // because empty entries are dropped.
                    string[] features = commands[1].Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                    List<string> featuresToEnable = new List<string>();

                    // May as well take one management session for everything.
                    using (DismSession session = DismApi.OpenOnlineSession())
                    {
                        foreach (string feature in features)
                        {
                            try
                            {
                                DismFeatureInfo info = DismApi.GetFeatureInfo(session, feature);
                                // Any state other than Installed queues the feature, including
                                // states that are not simply "disabled".
                                if (info.FeatureState != DismPackageFeatureState.Installed)
                                {
                                    featuresToEnable.Add(feature);
                                }
                                else
                                {
                                    logger.LogMessage("feature '" + feature + "' installed.");
                                }
                            }
                            catch (Exception ex)
                            {
                                logger.LogError(ex, "Failed to enable Windows feature '" + feature + "'.");
                                // Rethrowing makes one failed lookup abort the whole run before
                                // anything is enabled; the outer catch then sets exit code 100004.
                                throw;
                            }
                        }

                        if (featuresToEnable.Count > 0)
                        {
                            // The names are joined back with ';' so that every pending feature
                            // goes to DISM in a single EnableFeature call.
                            string featureNamesString = string.Join(";", featuresToEnable);
                            logger.LogMessage("Enabling feature(s) '" + featureNamesString + "'.");
                            try
                            {
                                DismApi.EnableFeature(session, featureNamesString, true, true);
                            }
                            catch (DismRebootRequiredException)
                            {
                                // Allow the installer to reboot later.
                                logger.LogMessage("Reboot suppressed.");
                                rebootRequired = true;
                            }
                            
                            // This is also logged when a reboot is pending, because that exception
                            // is treated as success.
                            logger.LogMessage("Enabled feature(s) '" + featureNamesString + "'.");
                        }
                    }
                }

                // 3010 is the standard Windows code for "success, reboot required".
                Environment.ExitCode = rebootRequired ? 3010 : 0;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to enable Windows features.");
                Environment.ExitCode = 100004;
            }
            finally
            {
                DismApi.Shutdown();
            }
        }
    }
}
