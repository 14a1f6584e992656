/*
 * Runs one installation instance in a separate copy of the entry executable and relays its
 * progress to the UI. StartInstallationInstanceAsync writes the selection and key-service settings
 * to a temporary data file, launches the executable with port, parent pid and instance id
 * arguments, and waits for it to exit. Most other public methods forward requests to the worker's
 * HTTP API on localhost at the configured port. ContinueInstallationInstanceAsync also starts
 * monitoring: a WebSocket client first, then HTTP polling if the socket fails, both sending
 * updates through IMessageDispatcher. A single _instanceViewModel is the state shared by the
 * launch, the monitors and the exit handling.
 */
using RalsaVia.Abstraction;
using RalsaVia.WebUI.Interfaces;
using RalsaVia.WebUI.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;

namespace RalsaVia.WebUI.ApiControllers
{
    /// <summary>
    /// Each controller object holds at most one instance; a second StartInstallationInstanceAsync
    /// call on the same object throws.
    /// </summary>
    class WorkerInstallationInstanceController : ApiControllerBase, IInstallationInstanceController
    {

        #region Private Members

        private readonly IAPIKeyService _apiKeyService;
        private readonly HttpClient _httpClient;
        private readonly IEnumerable<ISupportSiteApplicationPackageInfo> _installedPackages;
        private readonly IEnumerable<IInstalledApplication> _installedApplications;
        private readonly IEnumerable<ISupportSiteApplicationPackageInfo> _availablePackages;
        /// <summary>
        /// Null until StartInstallationInstanceAsync runs, and the methods that require a started
        /// instance check that. Its IsComplete flag is what ends both monitoring loops.
        /// </summary>
        private InstallationInstanceViewModel _instanceViewModel;
        /// <summary>
        /// The worker is told to listen on this port through -port, and every HTTP and WebSocket
        /// call here targets localhost on it.
        /// </summary>
        private int Port;
        /// <summary>
        /// Assigned by RunProcessAsync only after Start succeeds; released in Dispose.
        /// </summary>
        private Process _workerProcess;
        /// <summary>
        /// Refers to the socket that StartWebSocketClientAsync is using, so Dispose can reach it.
        /// </summary>
        private ClientWebSocket _workerClientWebSocket;

        /// <summary>
        /// Shared by the WebSocket connect, receive and close calls; Dispose cancels it so that a
        /// pending wait ends.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// Static, so the value set through SetParentProcess goes out as -pid to every worker
        /// launched afterwards, whichever controller object launches it.
        /// </summary>
        private static int ParentProcess;
        #endregion

        #region Constructor
        public WorkerInstallationInstanceController(IAPIKeyService apiKeyService,
            HttpClient httpClient,
            IEnumerable<ISupportSiteApplicationPackageInfo> installedPackages,
            IEnumerable<IInstalledApplication> installedApplications,
            IEnumerable<ISupportSiteApplicationPackageInfo> availablePackages,
            int port)
        {
            _apiKeyService = apiKeyService;
            _httpClient = httpClient;
            _installedPackages = installedPackages;
            _installedApplications = installedApplications;
            _availablePackages = availablePackages;
            Port = port;
            _cancellationTokenSource = new CancellationTokenSource();
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Get all the status of installation instances as a list in json format
        /// </summary>
        /// <returns></returns>
        public Task<List<InstallationInstanceViewModel>> GetInstallationInstancesAsync()
        {
            // Before a start this returns an empty list. After a start it returns a one-element
            // list holding the live view model object itself.
            var list = new List<InstallationInstanceViewModel>();
            if (_instanceViewModel != null)
            {
                list.Add(_instanceViewModel);
            }
            return Task.FromResult(list);
        }

        /// <summary>
        /// Get the status of given installation instance in json format
        /// </summary>
        /// <param name="id">the given installation instance id</param>
        /// <returns></returns>
        public async Task<IHttpActionResult> GetInstallationInstanceAsync(Guid id)
        {
            // This call does not check for a started instance. The worker's response, status code
            // included, is passed back through ResponseMessage as it arrives.
            var response = await _httpClient.GetAsync($"http://localhost:{Port}/api/installation/{id}");

            return ResponseMessage(response);
        }

        /// <summary>
        /// Start a new installation instance with required options
        /// </summary>
        /// <param name="id"> the id of installation instance</param>
        /// <param name="installationActions"> the required installation actions</param>
        /// <returns></returns>
        public async Task StartInstallationInstanceAsync(Guid id,
            IEnumerable<InstallationAction> installationActions,
            IEnumerable<IApplicationItem> selectedApplications)
        {
            Exception ex = null;
            if (_instanceViewModel != null)
            {
                throw new InvalidOperationException("The instance has created.");
            }
            // The view model is created before the data file is written, so that the failure paths
            // in PrepareDataFileForUIProcess can set IsComplete and ErrorMessage on it.
            _instanceViewModel = new InstallationInstanceViewModel{ Id = id, Items = new List<InstallationInstanceItemViewModel>()};

            // pass the data to the worker process through a temporary file
            string webUIDataFile = Path.Combine(PathConstants.TempFolder, string.Format(PathConstants.RalsaViaWebUIDataFile, id));
            // When preparation fails, the view model is already marked complete with an error.
            // Returning here skips the launch, and nothing is dispatched to the UI.
            if (!PrepareDataFileForUIProcess(webUIDataFile,
                selectedApplications,
                _installedPackages,
                _installedApplications,
                _availablePackages,
                installationActions))
            {
                return;
            }

            // warn when some selected application rquire elevation
            var requireRunningAsAdmin = false;
            // calculate shoud run installer as admin
            foreach (var (app, action) in selectedApplications.Zip(installationActions, (app, action) => (App: app, Action: action)))
            {
                if (((action == InstallationAction.Repair) ||
                    (action == InstallationAction.Install) ||
                    (action == InstallationAction.Uninstall))
                    && app.RequiresElevation)
                {
                    requireRunningAsAdmin = true;
                }
            }


           // launch UI process with selected cmd parameters

            // the entry assembly: under Mono the main module is the runtime
            string webUIExeFile = System.Reflection.Assembly.GetEntryAssembly().Location;
            // The runas verb needs UseShellExecute to bring up an elevation prompt, and an empty
            // verb starts the process normally. With port 5000 and pid 1234, the arguments read
            // -port:5000 -pid:1234 -instance:<id>.
            ProcessStartInfo processStartInfo = new ProcessStartInfo()
            {
                FileName = webUIExeFile,
                Arguments = $"-port:{Port} -pid:{ParentProcess} -instance:{id}",
                UseShellExecute = true,
                Verb = requireRunningAsAdmin ? "runas" : ""
            };
            using (Process process = new Process())
            {
                process.StartInfo = processStartInfo;

                try
                {
                    // This awaits the worker's exit, so StartInstallationInstanceAsync does not
                    // return while the installation runs. Anything thrown while starting the
                    // process or in CheckExitCode is kept in ex.
                    var exitCode = await Task.Run(async () => await RunProcessAsync(process));
                    await CheckExitCode(webUIExeFile, exitCode);
                }

                // to capture the exception of Process.Start() and process::exit 
                catch (Exception ex2)
                {
                    ex = ex2;
                }

                // Only exceptions come through here. A worker that runs and exits with a non-zero
                // code is reported by CheckExitCode instead.
                if (ex != null)
                {
                    _instanceViewModel.IsComplete = true;
                    // for Process.start() exception
                    if (ex is System.ComponentModel.Win32Exception)
                    {
                        var ex3 = (System.ComponentModel.Win32Exception)ex;
                        const int ERROR_CANCELLED = 1223; //Operation canceled by user.
                        var logger = DependencyInjector.GetService<ILoggerService>();
                        // A declined prompt is logged and shown as a warning. Every other start
                        // failure is logged and shown as an error.
                        if (ex3.NativeErrorCode == ERROR_CANCELLED)
                        {
                            logger.LogWarning("User declined UAC prompt. " + webUIExeFile + " cannot be started.");
                            _instanceViewModel.WarningMessage = Errors.ElevatedProcess_DeclinedUAC;
                        }
                        else
                        {
                            logger.LogError(ex3, "The process " + Path.GetFileName(webUIExeFile) + " crashed immediately after starting with the following error: " + ex3.Message);
                            _instanceViewModel.ErrorMessage = Errors.ElevatedProcessFile_Failure;
                        }
                        // write back message to user to close
                        await DependencyInjector.GetService<IMessageDispatcher>().DispatchAsync(new WebSocketMessageWrapper()
                        {
                            CommandType = "InstallationInstanceProcessEvents",
                            Payload = _instanceViewModel
                        });
                    }
                    // for Process::exit() erorr
                    else
                    {
                        // This branch covers the InvalidOperationException thrown when Start
                        // returns false, and any failure from exit handling.
                        DependencyInjector.GetService<ILoggerService>().LogError(ex, "The process " + Path.GetFileName(webUIExeFile) + " crashed immediately after starting with the following error: " + ex.Message);
                        _instanceViewModel.ErrorMessage = Errors.ElevatedProcessFile_Failure;
                        await DependencyInjector.GetService<IMessageDispatcher>().DispatchAsync(new WebSocketMessageWrapper()
                        {
                            CommandType = "InstallationInstanceProcessEvents",
                            Payload = _instanceViewModel
                        });
                    }

                    // the worker process did not run, so remove its data file
                    if (File.Exists(webUIDataFile))
                    {
                        // The data file is removed only on these failure paths.
                        File.Delete(webUIDataFile);
                    }
                }

            }
        }

        /// <summary>
        /// Continue the installation action for a given instance
        /// </summary>
        /// <param name="id"></param>
        /// <param name="instanceCreationOptions"></param>
        /// <returns></returns>
        public async Task<IHttpActionResult> ContinueInstallationInstanceAsync(Guid id, InstanceCreationOptions instanceCreationOptions)
        {
            if (_instanceViewModel == null)
            {
                // A start must come first; this and the other "has not created" checks depend on
                // _instanceViewModel being set.
                throw new InvalidOperationException("The instance has not created.");
            }
            // Monitoring is started without being awaited, so the continue request goes out at
            // once. Each call to this method starts one more monitor.
            _ = MonitorInstanceUpdateAsync();
            var response = await _httpClient.PostAsJsonAsync($"http://localhost:{Port}/api/installation/{id}/continue", instanceCreationOptions);

            return ResponseMessage(response);
        }

        /// <summary>
        /// Cancel the installation instance with specific installation items
        /// </summary>
        /// <param name="id"></param>
        /// <param name="request"></param>
        /// <returns></returns>
        public async Task<IHttpActionResult> CancelInstallationInstanceAsync(Guid id, CancelInstanceItemsRequest request)
        {
            if (_instanceViewModel == null)
            {
                throw new InvalidOperationException("The instance has not created.");
            }
            // When nothing listens on the port, there is no worker to forward the request to, so
            // OK is returned without sending it.
            if (!RalsaViaHelper.IsPortInUse(Port))
            {
                return ResponseMessage(new HttpResponseMessage(System.Net.HttpStatusCode.OK));
            }
            var response = await _httpClient.PostAsJsonAsync($"http://localhost:{Port}/api/installation/{id}/cancel", request);

            return ResponseMessage(response);
        }

        /// <summary>
        /// delete a given installation instance
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        /// <exception cref="InvalidOperationException"></exception>
        public async Task<IHttpActionResult> DeleteInstallationInstanceAsync(Guid id)
        {
            if (_instanceViewModel == null)
            {
                throw new InvalidOperationException("The instance has not created.");
            }
            // Same port check as in CancelInstallationInstanceAsync: OK is returned when no worker
            // is listening.
            if(!RalsaViaHelper.IsPortInUse(Port))
            {
                return ResponseMessage(new HttpResponseMessage(System.Net.HttpStatusCode.OK));
            }
            var response = await _httpClient.DeleteAsync($"http://localhost:{Port}/api/installation/{id}");

            return ResponseMessage(response);
        }

        /// <summary>
        /// Do actions in worker process through API
        /// </summary>
        /// <param name="id">installtion instance id</param>
        /// <param name="action">the action to do</param>
        /// <returns></returns>
        public async Task<IHttpActionResult> DoActionAsync(Guid id, InstallationInstanceActionViewModel action)
        {
            if (_instanceViewModel == null)
            {
                throw new InvalidOperationException("The instance has not created.");
            }
            // The action is sent to the worker as JSON, and the worker's reply is passed through
            // unchanged.
            var response = await _httpClient.PostAsJsonAsync($"http://localhost:{Port}/api/installation/{id}/action", action);

            return ResponseMessage(response);
        }

        public async Task<IHttpActionResult> GetInstallationInstanceMessagesAsync(Guid id)
        {
            if (_instanceViewModel == null)
            {
                throw new InvalidOperationException("The instance has not created.");
            }
            // This returns the worker's full raw message list. TryRetrieveMessageFromAPI reads the
            // same endpoint but dispatches only the new entries.
            var response = await _httpClient.GetAsync($"http://localhost:{Port}/api/installation/{id}/messages");
            return ResponseMessage(response);
        }

        #endregion

        #region Protected Methods
        protected override void Dispose(bool disposing)
        {
            // Cancelling before disposal ends a pending ConnectAsync or ReceiveAsync in
            // StartWebSocketClientAsync. Without it, that wait could hold on to the disposed
            // source.
            _cancellationTokenSource.Cancel();
            _cancellationTokenSource.Dispose();
            _cancellationTokenSource = null;
            if(_workerProcess!=null)
            {
                _workerProcess.Dispose();
                _workerProcess = null;
            }

            if(_workerClientWebSocket!=null)
            {
                _workerClientWebSocket.Dispose();
                _workerClientWebSocket = null;
            }
            base.Dispose(disposing);
        }
        #endregion

        #region Private Methods

        private async Task MonitorInstanceUpdateAsync()
        {
            // The two monitors run one after the other. If the socket session ends normally,
            // IsComplete is set and the polling loop never iterates; polling takes over only when
            // connecting or receiving throws.
            await Task.Run(async () => await MonitorInstanceUpdateByWebSocketAsync());
            await Task.Run(async () => await MonitorInstanceUpdateByPollingAsync());
        }

        /// <summary>
        /// A new process will be launched from main UI process, the data will then passed to that process
        /// </summary>
        /// <param name="webUIDataFile"></param>
        /// <param name="selectedApplications"></param>
        /// <param name="installedPackages"></param>
        /// <param name="installedApplications"></param>
        /// <param name="availablePackages"></param>
        /// <param name="installationActions"></param>
        /// <returns></returns>
        private bool PrepareDataFileForUIProcess(string webUIDataFile,
            IEnumerable<IApplicationItem> selectedApplications,
            IEnumerable<ISupportSiteApplicationPackageInfo> installedPackages,
            IEnumerable<IInstalledApplication> installedApplications,
            IEnumerable<ISupportSiteApplicationPackageInfo> availablePackages,
            IEnumerable<InstallationAction> installationActions)
        {
            string json;
            try
            {
                // Besides the selection, the file carries the offline-mode flag, the local release
                // feed and the API key, so the worker has the same service settings.
                json = RalsaViaHelper.SerializeData(selectedApplications,
                    installedPackages,
                    installedApplications,
                    availablePackages,
                    installationActions,
                    _apiKeyService.IsOfflineMode(),
                    _apiKeyService.GetLocalReleaseFeed(),
                    _apiKeyService.GetAPIKey());
            }
            catch (Exception ex)
            {
                DependencyInjector.GetService<ILoggerService>().LogError(ex, "Could not create " + webUIDataFile + " because serializing the data. failed: " + ex.Message);
                // Marking the instance complete here keeps later monitoring loops from running for
                // an instance that never launched.
                _instanceViewModel.IsComplete = true;
                _instanceViewModel.ErrorMessage = Errors.ElevatedProcessFile_Failure;
                return false;
            }
            try
            {
                // WriteAllText replaces any existing file with the same instance-id-based name.
                File.WriteAllText(webUIDataFile, json);
            }
            catch (Exception ex)
            {
                DependencyInjector.GetService<ILoggerService>().LogError(ex, "Could not start UI process because writing the file "
                                                                                       + webUIDataFile + " failed: " + ex.Message);
                _instanceViewModel.IsComplete = true;
                _instanceViewModel.ErrorMessage = Errors.ElevatedProcessFile_Failure;
                return false;
            }
            return true;
        }

        
        /// <summary>
        /// launch a process to execute installion actions
        /// </summary>
        /// <param name="process"></param>
        /// <returns></returns>
        /// <exception cref="InvalidOperationException"></exception>
        private Task<int> RunProcessAsync(Process process)
        {
            // This completes when Exited fires and hands the exit code to the caller that awaits
            // tcs.Task.
            var tcs = new TaskCompletionSource<int>();

            // Exited is raised only when this is true.
            process.EnableRaisingEvents = true;
            process.Exited += (sender, args) =>
            {
                tcs.SetResult(process.ExitCode);
            };

            // A false result is turned into an exception, which StartInstallationInstanceAsync
            // catches and reports through its non-Win32 branch.
            if (!process.Start())
            {
                throw new InvalidOperationException("Could not start process: " + process);
            }
            // mark the installation instance as created
            // the complete action will be marked by the ui process
            _workerProcess = process;
            // Created is set as soon as the process is running, long before it exits; completion
            // is reported separately.
            _instanceViewModel.Created = true;
            return tcs.Task;
        }

        /// <summary>
        /// The sub process will send instance status back to the parent process through web socket
        /// A websocket client will be started to receive the status from sub process
        /// </summary>
        /// <returns></returns>
        private async Task MonitorInstanceUpdateByWebSocketAsync()
        {
            var logger = DependencyInjector.GetService<ILoggerService>();
            // Each pass either lets the socket session run to its end and then marks the instance
            // complete, or logs the failure and breaks out, which hands monitoring over to
            // polling.
            while (!_instanceViewModel.IsComplete)
            {
                try
                {
                    await StartWebSocketClientAsync();
                    _instanceViewModel.IsComplete = true;
                }
                catch(Exception ex)
                {
                    logger.LogError(ex, "Failed to connect worker's web socket");
                    break;
                }
                Thread.Sleep(500);
            }
        }

        /// <summary>
        /// Monitoring the update of installation instance by calling web api in worker process
        /// </summary>
        /// <returns></returns>
        private async Task MonitorInstanceUpdateByPollingAsync()
        {
            var logger = DependencyInjector.GetService<ILoggerService>();
            // Holds the index of the first message not yet dispatched and carries it across polls,
            // so each message goes out once. Example: a poll returning 3 messages dispatches
            // indices 0 to 2 and leaves 3; a later poll returning 5 dispatches 3 and 4.
            int remainMessagesPos = 0;
            while (!_instanceViewModel.IsComplete)
            {
                try
                {
                    // Either call can end the loop: the instance copy takes the worker's
                    // IsComplete value, and the messages call sets it when the all-complete
                    // message appears.
                    await RetrieveInstanceFromAPI();
                    remainMessagesPos = await TryRetrieveMessageFromAPI(remainMessagesPos);
                }
                catch(Exception e)
                {
                    // Errors are logged and polling continues on the next pass; only IsComplete
                    // stops the loop.
                    logger.LogError(e, "Failed to get worker's running message through API.");
                }

                // wait 500ms before get next status
                Thread.Sleep(500);
            }
        }

        /// <summary>
        /// Start websocket client to monitor update of installation instance
        /// The websoket server is in the worker process (sub UI process)
        /// </summary>
        /// <returns></returns>
        private async Task StartWebSocketClientAsync()
        {
            // receiveBuffer collects the frames of one message, and offset counts the bytes
            // already held for that unfinished message.
            using (var ws = new ClientWebSocket())
            {
                // The field is set before connecting so that Dispose can reach a socket that is
                // still connecting.
                _workerClientWebSocket = ws;
                await ws.ConnectAsync(new Uri($"ws://localhost:{Port}/ws"), _cancellationTokenSource.Token);
                byte[] receiveBuffer = new byte[8192];
                int offset = 0;
                while (ws.State == WebSocketState.Open)
                {
                    var result = await ws.ReceiveAsync(
                        new ArraySegment<byte>(receiveBuffer, offset, receiveBuffer.Length - offset),
                        _cancellationTokenSource.Token);

                    // After the close handshake the state is no longer Open, so the loop ends and
                    // the method returns normally.
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        await ws.CloseAsync(
                            WebSocketCloseStatus.NormalClosure,
                            "Closing",
                            _cancellationTokenSource.Token);
                    }
                    else if (result.EndOfMessage)
                    {
                        // Example: a 10000-byte message arriving as 8192 then 1808 bytes. The
                        // first read fills the buffer, which doubles to 16384; the second read
                        // starts at offset 8192, and content gets 8192 + 1808 = 10000 bytes.
                        var content = new byte[offset + result.Count];
                        // Copy the existing bytes and the newly received bytes to one combined data byte array:
                        Array.Copy(receiveBuffer, 0, content, 0, offset + result.Count);
                        // The raw bytes are passed to the dispatcher without parsing.
                        await DependencyInjector.GetService<IMessageDispatcher>().DispatchRawAsync(content);
                        // Start reading from the beginning for the next call
                        offset = 0;
                    }
                    else
                    {
                        offset += result.Count;
                        // The buffer grows only when it is full, which leaves room for the next
                        // receive.
                        if (offset == receiveBuffer.Length)
                        {
                            Array.Resize(ref receiveBuffer, receiveBuffer.Length * 2);
                        }
                    }
                }
            }
        }

        private async Task<int> TryRetrieveMessageFromAPI(int remainMessagesPos)
        {
            // The whole message list is fetched on each poll; remainMessagesPos selects which
            // entries are new.
            var response = await _httpClient.GetAsync($"http://localhost:{Port}/api/installation/{_instanceViewModel.Id}/messages");
            if (response.IsSuccessStatusCode)
            {
                var content = await response.Content.ReadAsStringAsync();
                var messages = JsonConvert.DeserializeObject<List<InstallationInstanceMessageViewModel>>(content);
                // retrieve all new messages
                while (remainMessagesPos < messages.Count())
                {
                    await DependencyInjector.GetService<IMessageDispatcher>().DispatchAsync(new WebSocketMessageWrapper()
                    {
                        CommandType = "InstallationLog",
                        Payload = messages[remainMessagesPos]
                    });

                    remainMessagesPos++;
                }
                // finish the installation
                if (messages.Where(x => x.MessageType == InstallationInstanceMessageType.InstallLog_AllActionsComplete).Count() > 0)
                {
                    _instanceViewModel.IsComplete = true;
                }
            }
            return remainMessagesPos;
        }

        private async Task RetrieveInstanceFromAPI()
        {
            // A non-success response leaves the shared view model as it was.
            var response = await _httpClient.GetAsync($"http://localhost:{Port}/api/installation/{_instanceViewModel.Id}");

            if (response.IsSuccessStatusCode)
            {
                var content = await response.Content.ReadAsStringAsync();
                var instance = JsonConvert.DeserializeObject<InstallationInstanceViewModel>(content);
                // Each item is dispatched on every successful poll, not only when it changes.
                if (instance.Items != null)
                {
                    foreach(var item in instance.Items)
                    {
                        await DependencyInjector.GetService<IMessageDispatcher>().DispatchAsync(new WebSocketMessageWrapper()
                        {
                            CommandType = "InstallationInstanceItem",
                            Payload = item
                        });
                    }
                }

                // Only the listed fields are copied, so Id keeps its local value. Items is
                // replaced as received, even when the worker returns null.
                _instanceViewModel.Items = instance.Items;
                _instanceViewModel.IsComplete = instance.IsComplete;
                _instanceViewModel.CreatedTime = instance.CreatedTime;
                _instanceViewModel.ErrorMessage = instance.ErrorMessage;
                _instanceViewModel.WarningMessage = instance.WarningMessage;
                _instanceViewModel.Created = instance.Created;
                _instanceViewModel.Started = instance.Started;
            }
        }

        /// <summary>
        /// Check the exit code of the sub process
        /// </summary>
        /// <param name="webUIExeFile"></param>
        /// <param name="exitCode"></param>
        /// <returns></returns>
        private async Task CheckExitCode(string webUIExeFile, int exitCode)
        {
            // This is set before the code is checked, so even a successful exit ends the
            // monitoring loops.
            _instanceViewModel.IsComplete = true;
            if (exitCode == WebUIProcessExitCodes.Successful)
            {
                // A successful exit returns without dispatching anything.
                return;
            }

            // Linux keeps only the low 8 bits of an exit code (100001 arrives as 161, 100002 as 162).
            bool unix = Environment.OSVersion.Platform == PlatformID.Unix;
            // The deserialize and read failures of the data file both map to the same file-failure
            // message. On Unix the masked value is also accepted.
            if (exitCode == WebUIProcessExitCodes.ErrorDeserializingDataFile || (unix && exitCode == (WebUIProcessExitCodes.ErrorDeserializingDataFile & 0xFF)))
            {
                _instanceViewModel.ErrorMessage = Errors.ElevatedProcessFile_Failure;
            }
            else if (exitCode == WebUIProcessExitCodes.ErrorReadingDataFile || (unix && exitCode == (WebUIProcessExitCodes.ErrorReadingDataFile & 0xFF)))
            {
                _instanceViewModel.ErrorMessage = Errors.ElevatedProcessFile_Failure;
            }
            // unknown exit code
            else
            {
                // Any other non-zero code is logged as a warning and reported as an unexpected
                // exit, with the code in the log text.
                DependencyInjector.GetService<ILoggerService>().LogWarning($"The elevated process {Path.GetFileName(webUIExeFile)} exited with non-zero exit code {exitCode}.");
                _instanceViewModel.ErrorMessage = Errors.ElevatedProcess_UnexpectedExit;
            }

            await DependencyInjector.GetService<IMessageDispatcher>().DispatchAsync(new WebSocketMessageWrapper()
            {
                CommandType = "InstallationInstanceProcessEvents",
                Payload = _instanceViewModel
            });
        }

        /// <summary>
        /// This sets the static pid passed to workers launched afterwards; a worker that has
        /// already started keeps the value it was given.
        /// </summary>
        public static void SetParentProcess(int pid)
        {
           ParentProcess = pid;
        }
        #endregion
    }
}
