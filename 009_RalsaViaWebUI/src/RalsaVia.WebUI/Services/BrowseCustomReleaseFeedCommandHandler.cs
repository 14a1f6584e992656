/*
 * Lets the user pick a release-feed folder with a Windows folder dialog and sends the choice as a
 * "SetCustomReleaseFeed" message through the dispatcher. ExecuteAsync awaits a task that a
 * separate STA thread completes when the dialog closes, so the caller's thread never runs the
 * dialog. A cancelled dialog yields null and nothing is sent.
 */
using RalsaVia.Abstraction;
using RalsaVia.WebUI.Interfaces;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RalsaVia.WebUI.Services
{
    public class BrowseCustomReleaseFeedCommandHandler : ICommandHandler<BrowseCustomReleaseFeedCommand>
    {
        private IMessageDispatcher _messageDispatcher;

        public BrowseCustomReleaseFeedCommandHandler()
        {
            _messageDispatcher = DependencyInjector.GetService<IMessageDispatcher>();
        }

        public async Task ExecuteAsync(BrowseCustomReleaseFeedCommand command)
        {
            var filePath = await ShowFolderDialogAsync(command);

            if (filePath != null)
            {
                await _messageDispatcher.DispatchAsync(new WebSocketMessageWrapper
                {
                    CommandType = "SetCustomReleaseFeed",
                    Payload = new BrowseCustomReleaseFeedCommandResult
                    {
                        Id = command.Id,
                        Path = filePath
                    }
                });
            }
        }

        private Task<string> ShowFolderDialogAsync(BrowseCustomReleaseFeedCommand command)
        {
            // Completed from the dialog thread; its task is what ExecuteAsync awaits, carrying the
            // selected path or null.
            var tcs = new TaskCompletionSource<string>();
            var apiKeyService = DependencyInjector.GetService<IAPIKeyService>();

            var thread = new Thread(() =>
            {
                using (var dialog = new FolderBrowserDialog())
                {
                    dialog.Description = command.Description;
                    dialog.ShowNewFolderButton = true;
                    // The dialog opens at the feed location the API key service currently reports.
                    dialog.SelectedPath = apiKeyService.GetLocalReleaseFeed();

                    if (dialog.ShowDialog(DependencyInjector.GetService<IWin32Window>()) == DialogResult.OK)
                    {
                        tcs.SetResult(dialog.SelectedPath);
                    }
                    else
                    {
                        tcs.SetResult(null);
                    }
                }
                // Ends any message loop on this dialog thread once the result has been set.
                Application.ExitThread();
            });
            // WinForms common dialogs need a single-threaded apartment, so the thread must be
            // marked STA before Start.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();

            return tcs.Task;
        }
    }
}
