/*
 * Shows a folder picker whose start folder comes from the request or from earlier use, then always
 * reports the outcome as a "SetLocation" message, with a null Path when the user cancels.
 * ExecuteAsync first settles _defaultLocation, then ShowFolderDialogAsync runs the dialog on its
 * own STA thread and writes the chosen folder back into that same field. A later request on this
 * instance with LocationType 0 and no DefaultLocation therefore reopens where the user last
 * picked.
 */
using RalsaVia.Abstraction;
using RalsaVia.WebUI.Interfaces;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RalsaVia.WebUI.Services
{
    public class BrowseLocationCommandHandler : ICommandHandler<BrowseLocationCommand>
    {
        private IMessageDispatcher _messageDispatcher;

        /// <summary>
        /// Start folder for the next dialog; shared between ExecuteAsync and the dialog thread and
        /// kept between calls on this instance.
        /// </summary>
        private string _defaultLocation;

        public BrowseLocationCommandHandler()
        {
            _messageDispatcher = DependencyInjector.GetService<IMessageDispatcher>();
        }

        public async Task ExecuteAsync(BrowseLocationCommand command)
        {
            if (!string.IsNullOrWhiteSpace(command.DefaultLocation))
            {
                try
                {
                    _defaultLocation = InstallLocationUtil.ValidateAndNormalize(command.DefaultLocation);

                    // Walks up to the nearest existing ancestor: with only C:\Apps existing,
                    // C:\Apps\New\Sub becomes C:\Apps\New, then C:\Apps. GetDirectoryName gives
                    // null above a root, which ends the loop.
                    while (!string.IsNullOrEmpty(_defaultLocation) && !Directory.Exists(_defaultLocation))
                    {
                        _defaultLocation = Path.GetDirectoryName(_defaultLocation);
                    }

                    // No existing ancestor at all, such as a path on a missing drive, so the
                    // type's default folder is used.
                    if (string.IsNullOrEmpty(_defaultLocation))
                    {
                        _defaultLocation = InitDefaultLocation(command.LocationType);
                    }
                }
                catch
                {
                    // Any failure while validating or walking the path also falls back to the
                    // type's default folder.
                    _defaultLocation = InitDefaultLocation(command.LocationType);
                }
            }
            else if (command.LocationType != 0 || string.IsNullOrEmpty(_defaultLocation))
            {
                // Without a requested location, type 0 keeps the folder remembered from earlier
                // calls unless none exists yet; every other type resets to its default.
                _defaultLocation = InitDefaultLocation(command.LocationType);
            }


            var filePath = await ShowFolderDialogAsync(command);

            await _messageDispatcher.DispatchAsync(new WebSocketMessageWrapper
            {
                CommandType = "SetLocation",
                Payload = new BrowseLocationCommandResult
                {
                    Id = command.Id,
                    Path = filePath
                }
            });
        }

        private Task<string> ShowFolderDialogAsync(BrowseLocationCommand command)
        {
            var tcs = new TaskCompletionSource<string>();

            var thread = new Thread(() =>
            {
                using (var dialog = new FolderBrowserDialog())
                {
                    dialog.Description = command.Description;
                    dialog.ShowNewFolderButton = true;
                    dialog.SelectedPath = _defaultLocation;

                    if (dialog.ShowDialog(DependencyInjector.GetService<IWin32Window>()) == DialogResult.OK)
                    {
                        // Remembered so the next dialog on this instance starts here.
                        _defaultLocation = dialog.SelectedPath;
                        tcs.SetResult(dialog.SelectedPath);
                    }
                    else
                    {
                        tcs.SetResult(null);
                    }
                }
                Application.ExitThread();
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();

            return tcs.Task;
        }

        private string InitDefaultLocation(int locationType)
        {
            // 0 and any unknown type map to the user's Downloads folder; 1 and 2 map to a fixed
            // subfolder of Program Files and of Program Files (x86).
            switch (locationType)
            {
                case 0:
                    return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
                case 1:
                    return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Obnevio");
                case 2:
                    return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Obnevio");
                default:
                    return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            }
        }
    }
}
