/*
 * Runs an open or save file dialog for a central config file on a dedicated STA thread and sends
 * the outcome as an "ImportExportCentralConfigResult" message. Import returns the picked path;
 * export also copies either a given source file or the embedded default config to the picked
 * location. Both move _initialDirectory to the folder of the picked file for the next dialog on
 * this instance. Any exception on the dialog thread becomes the reply's ErrorMessage instead of
 * faulting the awaited task.
 */
using RalsaVia.Abstraction;
using RalsaVia.WebUI.Interfaces;
using RalsaVia.WebUI.Properties;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RalsaVia.WebUI.Services
{
    public class ImportExportCentralConfigCommandHandler : ICommandHandler<ImportExportCentralConfigCommand>
    {
        private IMessageDispatcher _messageDispatcher;
        /// <summary>
        /// Starts at the user's Documents folder and follows the folder of the last picked file.
        /// </summary>
        private string _initialDirectory;

        public ImportExportCentralConfigCommandHandler() 
        {
            _messageDispatcher = DependencyInjector.GetService<IMessageDispatcher>();
            _initialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
        }

        public async Task ExecuteAsync(ImportExportCentralConfigCommand command)
        {           
            var filePath = await ShowFileDialogAsync(command);

            // The dialog thread sets a result object on both its success and failure paths, so a
            // cancelled dialog is still sent, with FilePath, FileName and ErrorMessage all null.
            if (filePath != null)
            {
                await _messageDispatcher.DispatchAsync(new WebSocketMessageWrapper
                {
                    CommandType = "ImportExportCentralConfigResult",
                    Payload = filePath
                });
            }
        }

        private Task<ImportExportCentralConfigCommandResult> ShowFileDialogAsync(ImportExportCentralConfigCommand command)
        {
            var tcs = new TaskCompletionSource<ImportExportCentralConfigCommandResult>();

            var thread = new Thread(() =>
            {
                try
                {
                    // Export writes to the chosen file; import only selects one. Either returns
                    // null when the dialog is cancelled.
                    string filePath = command.Export? ExportCentralConfig(command.TypeFilter, command.CentralConfigFile) :ImportCentralConfig(command.TypeFilter);

                    tcs.SetResult(new ImportExportCentralConfigCommandResult
                    {
                        Id = command.Id,
                        FilePath = filePath,
                        FileName = string.IsNullOrEmpty(filePath) ? null : Path.GetFileName(filePath)
                    });
                }
                catch (Exception ex)
                {
                    tcs.SetResult(new ImportExportCentralConfigCommandResult { Id = command.Id, ErrorMessage = ex.Message });
                }
                finally
                {
                    // Runs on every exit path, including failure, so the dialog thread's message
                    // loop is ended.
                    Application.ExitThread();
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();

            return tcs.Task;
        }

        private string ImportCentralConfig(string typeFilter)
        {
            using (var dialog = new OpenFileDialog())
            {              
                dialog.InitialDirectory = _initialDirectory;
                dialog.Filter = typeFilter;
                dialog.RestoreDirectory = false;
                dialog.Multiselect = false;

                // Cancel or an empty selection returns null without touching _initialDirectory.
                if (dialog.ShowDialog(DependencyInjector.GetService<IWin32Window>()) != DialogResult.OK || dialog.FileNames.Length <= 0)
                {
                    return null;
                }

                _initialDirectory = Path.GetDirectoryName(dialog.FileNames[0]);
                return dialog.FileNames[0];
            }
        }

        private string ExportCentralConfig(string typeFilter, string sourceCentralConfig)
        {
            using (var dialog = new SaveFileDialog())
            {
                dialog.InitialDirectory = _initialDirectory;
                dialog.OverwritePrompt = true;
                dialog.RestoreDirectory = false;
                dialog.Filter = typeFilter;

                if (dialog.ShowDialog(DependencyInjector.GetService<IWin32Window>()) != DialogResult.OK || dialog.FileNames.Length <= 0)
                {
                    return null;
                }

                // Updated before the copy, so even a failed copy moves the next dialog's start
                // folder.
                _initialDirectory = Path.GetDirectoryName(dialog.FileNames[0]);

                // The whole source is read into memory before the target is opened;
                // SaveFileDialog.OpenFile creates or truncates the file, so exporting onto the
                // source file itself would otherwise copy nothing.
                using (var buffer = new MemoryStream())
                {
                    // A null or empty source path exports the built-in default config from the
                    // resources.
                    if (!string.IsNullOrEmpty(sourceCentralConfig))
                    {
                        using (var source = File.OpenRead(sourceCentralConfig))
                        {
                            source.CopyTo(buffer);
                        }
                    }
                    else
                    {
                        byte[] defaultCentralConfig = Resources.centralconfig;
                        buffer.Write(defaultCentralConfig, 0, defaultCentralConfig.Length);
                    }

                    // Writing left the position at the end; without rewinding, CopyTo would
                    // produce an empty file.
                    buffer.Seek(0, SeekOrigin.Begin);

                    using (var output = dialog.OpenFile())
                    {
                        buffer.CopyTo(output);
                    }
                }

                return dialog.FileNames[0];
            }
        }
    }
}
