/*
 * Lets the user pick one or more local package files, turns them into application items through
 * the applications service and sends the sorted outcome as a "CompleteSelectedPackage" message.
 * The dialog runs on its own STA thread, which completes a TaskCompletionSource; cancel yields
 * null and nothing is sent, while an exception faults the awaited task. Files the service cannot
 * describe go to UnrecognizedPackages, and among the rest only one package per ProductID, the
 * highest version, is kept in Packages, the others landing in IgnoredPackages.
 */
using RalsaVia.Abstraction;
using RalsaVia.WebUI.Interfaces;
using RalsaVia.WebUI.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RalsaVia.WebUI.Services
{
    public class SelectPackagesCommandHandler : ICommandHandler<SelectPackagesCommand>
    {
        private IMessageDispatcher _messageDispatcher;
        /// <summary>
        /// Starts at the user's Documents folder and moves to the folder of the first picked file
        /// after each confirmed selection.
        /// </summary>
        private string _initialDirectory;
        public SelectPackagesCommandHandler()
        {
            _messageDispatcher = DependencyInjector.GetService<IMessageDispatcher>();
            _initialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
        }


        public async Task ExecuteAsync(SelectPackagesCommand command)
        {
            var packages = await ShowOpenFileDialogAsync(command);

            if (packages != null)
            {
                await _messageDispatcher.DispatchAsync(new WebSocketMessageWrapper
                {
                    CommandType = "CompleteSelectedPackage",
                    Payload = packages
                });
            }
        }

        private Task<SelectPackagesCommandResult> ShowOpenFileDialogAsync(SelectPackagesCommand command)
        {
            var tcs = new TaskCompletionSource<SelectPackagesCommandResult>();
            var appService = DependencyInjector.GetService<IApplicationsService>();

            var thread = new Thread(async () =>
            {
                try
                {
                using (var dialog = new OpenFileDialog())
                {
                    dialog.InitialDirectory = _initialDirectory;
                    dialog.Filter = command.TypeFilter;
                    dialog.RestoreDirectory = false;
                    dialog.Multiselect = true;

                    if (dialog.ShowDialog(DependencyInjector.GetService<IWin32Window>()) == DialogResult.OK && dialog.FileNames.Length != 0)
                    {
                        _initialDirectory = Path.GetDirectoryName(dialog.FileNames[0]);

                        var validApplicationItems = new List<IApplicationItem>();
                        var invalidPackages = new List<string>();

                        var applicationItems = await appService.CreateItemsForLocalPackage(dialog.FileNames);
                        // Index i pairs each item with dialog.FileNames[i], so the service's items
                        // must come back one per file and in the same order.
                        for (int i =  0; i < applicationItems.Count(); i++)
                        {
                            var applicationItem = applicationItems.ElementAt(i);

                            // Rejected: no item, no ProductID, no AvailableVersion, or the one
                            // fixed ProductID this check excludes.
                            if(applicationItem == null ||
                               string.IsNullOrEmpty(applicationItem.ProductID) ||
                               applicationItem.AvailableVersion == null ||
                               applicationItem.ProductID == "RalsaVia")
                            {
                                var packagePath = dialog.FileNames.ElementAt(i);
                                invalidPackages.Add(packagePath);
                            }
                            else
                            {
                                validApplicationItems.Add(applicationItem);
                            }
                        }

                        var appVMRet = new List<ApplicationViewModel>();
                        var ignoredAppVM = new List<ApplicationViewModel>();
                        // Example with A 1.0, A 2.0, A 2.0 in that order: A 1.0 is ignored since a
                        // higher version exists, the first A 2.0 is kept, and the second A 2.0 is
                        // ignored as a tie with one already kept.
                        foreach (var appItem in validApplicationItems)
                        {
                            //Always prefer later version
                            var other = validApplicationItems.FirstOrDefault(x => x.ProductID == appItem.ProductID && x.AvailableVersion > appItem.AvailableVersion);

                            if (other != null)
                            {
                                ignoredAppVM.Add(ApplicationViewModel.Create(appItem));
                            }
                            else
                            {
                                // Only items with no higher version reach here, so among equal top
                                // versions the first one seen wins.
                                var prevSelected = appVMRet.FirstOrDefault(x => x.ProductID == appItem.ProductID);
                                // In case multiple packages has the same ProductID and version
                                if (prevSelected != null)
                                {
                                    ignoredAppVM.Add(ApplicationViewModel.Create(appItem));
                                }
                                else
                                {
                                    appVMRet.Add(ApplicationViewModel.Create(appItem));
                                }
                            }
                        }

                        // The lists may all be empty, for example when every file was
                        // unrecognized; the result is still sent.
                        tcs.SetResult(new SelectPackagesCommandResult
                        {
                            Id = command.Id,
                            UnrecognizedPackages= invalidPackages,
                            IgnoredPackages = ignoredAppVM,
                            Packages = appVMRet
                        });
                    }
                    else
                    {
                        tcs.SetResult(null);
                    }
                }
                }
                catch (Exception ex)
                {
                    // Faults the task ExecuteAsync awaits, so the exception reaches the caller
                    // instead of a message being sent.
                    tcs.TrySetException(ex);
                }
                Application.ExitThread();
            });
            // WinForms file dialogs need a single-threaded apartment, so this is set before Start.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();

            return tcs.Task;
        }
    }
}
