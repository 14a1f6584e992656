/*
 * Opens a central config file for the user and sends a "LaunchCentralConfigResult" message whether
 * or not this worked. It looks for the config editor executable, first through Windows Installer
 * product data and then at fixed Program Files paths, and starts it with a PID and the file path.
 * Without the editor it asks the shell to open the file with its associated program, and if that
 * throws, opens it with the program registered for .txt files. Any exception on these paths ends
 * up as ErrorMessage in the reply.
 */
using RalsaVia.Abstraction;
using RalsaVia.WebUI.Interfaces;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using WixToolset.Dtf.WindowsInstaller;

namespace RalsaVia.WebUI.Services
{
    public class LaunchConfigHubCommandHandler : ICommandHandler<LaunchConfigHubCommand>
    {
        private IMessageDispatcher _messageDispatcher;

        /// <summary>
        /// Shell API for file association data, used here to find the executable registered for an
        /// extension.
        /// </summary>
        [DllImport("Shlwapi.dll", CharSet = CharSet.Auto)]
        private static extern uint AssocQueryString(AssocF flags, AssocStr str, string pszAssoc,
           string pszExtra, StringBuilder pszOut, ref uint pcchOut);

        private enum AssocF
        {
            None = 0
        }

        private enum AssocStr
        {
            Executable = 0x2,
        }

        

        public LaunchConfigHubCommandHandler()
        {
            _messageDispatcher = DependencyInjector.GetService<IMessageDispatcher>();
        }

        public async Task ExecuteAsync(LaunchConfigHubCommand command)
        {
            var res = new LaunchConfigHubCommandResult() { Id = command.Id };
            bool fileExists = false;

            try
            {
                WebUICommandLineArgs cmdLineArg = new WebUICommandLineArgs();
                // Value from the command-line arguments, handed to the editor as its -pid
                // argument.
                var pid = cmdLineArg.GetPID();

                var editorPath = GetCentralConfigEditorPath();

                // When the installer lookup and its fallback find nothing, two more candidate
                // paths under Program Files are checked in order.
                if(string.IsNullOrEmpty(editorPath) )
                {
                    editorPath = Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Obnevio", "DistributionPortalCentralConfig", "DistributionPoralCentralConfig.exe");
                    fileExists = File.Exists(editorPath);

                    if (!fileExists)
                    {
                        editorPath = Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Obnevio", "DistributionPortalCentralConfig", "DistributionPortalCentralConfig.exe");
                        fileExists = File.Exists(editorPath);
                    }
                }
                else
                {
                    fileExists = File.Exists(editorPath);
                }

                if (fileExists)
                {
                    // Quotes are stripped from the file path so it stays one quoted argument: C:\a
                    // "b".cfg becomes -file "C:\a b.cfg".
                    Process.Start(editorPath, $"-pid {pid} -file \"{command.CentralConfigFile?.Replace("\"", string.Empty)}\"");
                }
                else
                {
                    try
                    {
                        // UseShellExecute lets the shell open the file with the program associated
                        // with its extension.
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = command.CentralConfigFile,
                            UseShellExecute = true
                        });
                    }
                    catch
                    {
                        // Any failure of the shell launch, such as no associated program, falls
                        // back to the .txt handler.
                        OpenFileAsTxt(command.CentralConfigFile);
                    }
                   
                }
            }
            catch (Exception ex)
            {
                res.ErrorMessage = ex.Message;
            }

            // Sent on success and failure alike; ErrorMessage stays null on success.
            await _messageDispatcher.DispatchAsync(new WebSocketMessageWrapper
            {
                CommandType = "LaunchCentralConfigResult",
                Payload = res
            });
        }

        /// <summary>
        /// Returns the editor path inside the first related installed product's InstallLocation if
        /// the executable exists there, else the fixed Program Files path if present, else null.
        /// Installer lookup errors are swallowed so the fixed path is still tried.
        /// </summary>
        private string GetCentralConfigEditorPath()
        {
            try
            {
                string productCode = "{AA2F6572-454D-429E-A06F-B3A3FF5278D7}";             
                var product = ProductInstallation.GetRelatedProducts(productCode)
                                                 .FirstOrDefault();

                if (product != null && !string.IsNullOrEmpty(product.InstallLocation))
                {
                    string exePath = Path.Combine(product.InstallLocation, "DistributionPortalCentralConfig.exe");
                    if (File.Exists(exePath))
                    {
                        return exePath;
                    }
                }
            }
            catch
            {
            }

            string programFilesPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);

            string fallbackPath = Path.Combine(programFilesPath, "Obnevio", "DistributionPortalCentralConfig", "DistributionPortalCentralConfig.exe");
            if (File.Exists(fallbackPath))
            {
                return fallbackPath;
            }

            return null;
        }

        private void OpenFileAsTxt(string file)
        {
            string openWith = GetAssociatedApp(".txt");
            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                FileName = openWith,
                Arguments = $"\"{file?.Replace("\"", string.Empty)}\"",
                UseShellExecute = true
            };
            Process.Start(startInfo);
        }

        private static string GetAssociatedApp(string extension)
        {
            uint pcchOut = 0;
            // First call passes no buffer and only reports the needed length, including the
            // terminator, in pcchOut.
            _ = AssocQueryString(AssocF.None, AssocStr.Executable, extension, null, null, ref pcchOut);

            StringBuilder result = new StringBuilder((int)pcchOut);
            // Second call fills a buffer of that size with the executable path.
            _ = AssocQueryString(AssocF.None, AssocStr.Executable, extension, null, result, ref pcchOut);
            return result.ToString();
        }
    }
}
