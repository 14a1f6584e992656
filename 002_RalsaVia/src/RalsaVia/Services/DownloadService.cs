using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http;
using System.Net;
using System.Net.Http.Headers;
using Newtonsoft.Json;

using RalsaVia.Abstraction;

namespace RalsaVia
{
    /// <summary>
    /// This class handles downloading application packages.
    /// </summary>
    public class DownloadService : IDownloadService, IDisposable
    {
        /// <summary>
        /// Event that is triggered when a file download is started.
        /// </summary>
        public event EventHandler<DownloadStartedEventArgs> DownloadStarted;

        /// <summary>
        /// Event that is triggered when a file download is progressing.
        /// </summary>
        public event EventHandler<DownloadProgressEventArgs> DownloadProgressChanged;

        /// <summary>
        /// Event that is triggered when a file downloaded is completed.
        /// </summary>
        public event EventHandler<DownloadCompletedEventArgs> DownloadCompleted;

        /// <summary>
        /// The support site http service.
        /// </summary>
        ISupportSiteHttpService supportSiteHttpService;

        /// <summary>
        /// The logging service.
        /// </summary>
        ILoggerService logger;

        /// <summary>
        /// The command line options
        /// </summary>
        ICommandLineOptions options;

        /// <summary>
        /// The file size constants
        /// </summary>
        private const Double KBThreshold = 1024;
        /// <summary>
        /// These are Double so that dividing a long gives a fraction, for example 1536 / 1024 = 1.5
        /// KB instead of 1.
        /// </summary>
        private const Double MBThreshold = 1024 * 1024;
        private const Double GBThreshold = 1024 * 1024 * 1024;

        /// <summary>
        /// Creates a new DownloadService object.
        /// </summary>
        public DownloadService()
        {
            // Services are resolved once at construction, so they must be registered with
            // DependencyInjector before this service is created.
            supportSiteHttpService = DependencyInjector.GetService<ISupportSiteHttpService>();
            logger = DependencyInjector.GetService<ILoggerService>();
            options = DependencyInjector.GetService<ICommandLineOptions>();
        }

        /// <summary>
        /// Downloads the application package asynchronously.
        /// </summary>
        /// <param name="instanceItem">The installation instance item.</param>
        /// <param name="downloadFolder">The download folder.</param>
        /// <param name="useSubfolders">Set to true to create sub-folders for each download task.</param>
        /// <returns></returns>
        public async Task DownloadApplicationPackages(InstallationInstanceItem instanceItem, String downloadFolder, Boolean useSubfolders)
        {
            // The token is also passed to Task.Run. If it is already canceled, the body never
            // runs: no Started or Completed event is raised, and the awaiting caller gets a
            // canceled task.
            await Task.Run(async () =>
            {
                // Events are raised on a thread-pool thread, so UI subscribers must marshal to
                // their own thread.
                OnDownloadStarted(instanceItem.Application);

                ILoggerService thisLogger = logger.GetInstallLogFile(instanceItem.Application, instanceItem.Action, "download.log");

                // This runs outside the try because the catch blocks need info.DownloadFilePath.
                // An exception from here or from GetInstallLogFile reaches the caller without
                // raising DownloadCompleted.
                DownloadProcessInfo info = CreateDownloadProcessInfo(thisLogger, instanceItem.Application, downloadFolder, useSubfolders, instanceItem.Action);

                try
                {
                    // Make sure the folder exists before downloading
                    EnsureDownloadFolderExists(downloadFolder);

                    // An explicit PackagePath takes precedence over the action and over the cache,
                    // the custom feed and the web.
                    if (!String.IsNullOrEmpty(instanceItem.Application.PackagePath))
                    {
                        // If the application has package path set to the itemSelectionInfo, it means that the package locates in a local file or a network location.
                        // So the update should be based on this package instead of the package on the Web.
                        await CopyApplicationPackage(info, instanceItem.Application.PackagePath, instanceItem.CancellationTokenSource.Token);
                    }
                    else
                    {
                        switch (instanceItem.Action)
                        {
                            // Repair and Uninstall both copy the cached installer of the installed
                            // version. A missing cache file ends in FileNotFoundException.
                            case InstallationAction.Repair:
                            case InstallationAction.Uninstall:
                                {
                                    string package = Path.Combine(PathConstants.InstallMediaCache, instanceItem.Application.ProductID, $"{instanceItem.Application.InstalledVersion}.exe");
                                    // Uninstallation always uses the cached package of the installed version.
                                    await CopyApplicationPackage(info, package, instanceItem.CancellationTokenSource.Token);
                                    break;
                                }

                            default:
                                {
                                    string package = Path.Combine(PathConstants.InstallMediaCache, instanceItem.Application.ProductID, $"{instanceItem.Application.AvailableVersion}.exe");
                                    // A cached installer of the available version is used before
                                    // the online or offline choice is made.
                                    if (File.Exists(package))
                                    {
                                        await CopyApplicationPackage(info, package, instanceItem.CancellationTokenSource.Token);
                                    }
                                    // Offline mode should override the download custom feed setting.
                                    else if (DependencyInjector.GetService<IAPIKeyService>().IsOfflineMode() == false)
                                    {
                                        await DownloadApplicationPackage(thisLogger, info, instanceItem.CancellationTokenSource.Token);
                                    }
                                    else
                                    {
                                        // In offline mode the package comes from the custom
                                        // release feed. A null or empty path returned here fails
                                        // in CopyApplicationPackage with FileNotFoundException.
                                        string packagePath = await DependencyInjector.GetService<ICustomReleaseFeedService>().GetPackage(info.Application.ProductID, info.Application.AvailableVersion);

                                        await CopyApplicationPackage(info, packagePath, instanceItem.CancellationTokenSource.Token);
                                    }
                                    break;
                                }
                        }
                    }

                    // This is reached only after the package is fully written, and the file is
                    // kept.
                    OnDownloadCompleted(thisLogger, instanceItem, info.DownloadFilePath, false);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation reports canceled=true, and OnDownloadCompleted deletes the
                    // partial file. An HttpClient timeout surfaces as TaskCanceledException, so it
                    // is also reported as canceled.
                    OnDownloadCompleted(thisLogger, instanceItem, info.DownloadFilePath, true);
                }
                catch (Exception ex)
                {
                    thisLogger.LogError(ex, $"Failed to download application package for {info.Application} because: {ex.Message}");

                    // Any other exception is reported as failed with its message, and the partial
                    // file is removed.
                    OnDownloadCompleted(thisLogger, instanceItem, info.DownloadFilePath, false, true, ex.Message);
                }
            }, instanceItem.CancellationTokenSource.Token);
        }

        private async Task CopyApplicationPackage(DownloadProcessInfo info, String packagePath, CancellationToken cancellationToken)
        {
            // This check is separate so that an empty path throws without a file name instead of
            // failing inside File.Exists.
            if (String.IsNullOrEmpty(packagePath))
            {
                throw new FileNotFoundException(Errors.Package_Not_Found);
            }

            if (!File.Exists(packagePath))
            {
                throw new FileNotFoundException(Errors.Package_Not_Found, packagePath);
            }

            // Copying reports on a 0–100 scale. Downloading uses 0–110.
            OnDownloadProgressChanged(info.Application, 0, 100, "", null, null, null);
            string fullPackagePath = Path.GetFullPath(packagePath);
            using (var sourceStream = File.OpenRead(fullPackagePath))
            using (var downloadFileStream = File.Create(info.DownloadFilePath))
            {
                long contentLength = sourceStream.Length;
                // 81920 bytes matches the Stream.CopyTo default and stays below the 85,000-byte
                // large object heap threshold.
                byte[] buffer = new byte[81920];
                long totalBytesRead = 0;
                int bytesRead;
                while ((bytesRead = await sourceStream.ReadAsync(buffer, 0, buffer.Length, cancellationToken)
                                                      .ConfigureAwait(false)) != 0)
                {
                    await downloadFileStream.WriteAsync(buffer, 0, bytesRead, cancellationToken)
                                            .ConfigureAwait(false);

                    totalBytesRead += bytesRead;
                    long time = DateTime.Now.Ticks - info.StartTime.Ticks;
                    // Math.Max(1, time) avoids dividing by zero when no ticks have passed. The
                    // rate is averaged from StartTime, so on the HTTP path it includes the URL
                    // lookup. For example, 10 MB after 2 s gives 10,485,760 * 10,000,000 /
                    // 20,000,000 = 5,242,880 B/s. The product fits in a long only while fewer than
                    // about 9.2e11 bytes have been read.
                    long bytesPerSecond = (totalBytesRead * TimeSpan.TicksPerSecond) / Math.Max(1, time);
                    string estimatedTime = GetEstimatedTime(info, totalBytesRead, contentLength, bytesPerSecond);
                    // The percentage is capped at 99, so a copy never reports completion before
                    // DownloadCompleted fires. An empty source never enters the loop, so a
                    // contentLength of 0 is never used as a divisor.
                    OnDownloadProgressChanged(info.Application, Math.Min((int)((totalBytesRead * 100) / contentLength), 99), 100, estimatedTime, contentLength, totalBytesRead, bytesPerSecond);
                }
            }
        }

        /// <summary>
        /// Downloads the application package.
        /// </summary>
        /// <param name="logger">The logger.</param>
        /// <param name="info">The download process info.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns></returns>
        private async Task DownloadApplicationPackage(ILoggerService logger, DownloadProcessInfo info, CancellationToken cancellationToken)
        {
            // Steps 0 and 5 mark progress before any byte arrives, while the URL is being
            // resolved.
            OnDownloadProgressChanged(info.Application, 0, 110, "", null, null, null);
            // A null URL from a failed lookup makes new Uri throw, so the outer catch reports it
            // as a failure.
            string downloadUrl = await GetDownloadUrl(logger, info.Application.ProductID, info.Application.AvailableVersion);
            OnDownloadProgressChanged(info.Application, 5, 110, "", null, null, null);

            // The target file exists before the request is sent, so a failed request leaves an
            // empty file. OnDownloadCompleted deletes it on failure or cancel.
            using (var downloadFileStream = File.Create(info.DownloadFilePath))
            using (var httpClient = CreateHttpClient())
            {
                // ResponseHeadersRead returns once the headers arrive, so the body is streamed in
                // chunks rather than buffered in memory.
                HttpResponseMessage response = await httpClient.GetAsync(new Uri(downloadUrl),
                                                                         HttpCompletionOption.ResponseHeadersRead,
                                                                         cancellationToken);

                // A non-success status throws HttpRequestException, which leads to the failed
                // path.
                response.EnsureSuccessStatusCode();
                OnDownloadProgressChanged(info.Application, 10, 110, "", null, null, null);
                // Without a Content-Length header the total is assumed to be 256 MiB (268,435,456
                // bytes). The loop raises it to the bytes already read, so the percentage never
                // goes above 100.
                long contentLength = response.Content.Headers.ContentLength ?? 256 * 1024 * 1024;
                using (var stream = await response.Content.ReadAsStreamAsync())
                {
                    byte[] buffer = new byte[81920];
                    long totalBytesRead = 0;
                    int bytesRead;
                    while ((bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length, cancellationToken)
                                                          .ConfigureAwait(false)) != 0)
                    {
                        await downloadFileStream.WriteAsync(buffer, 0, bytesRead, cancellationToken)
                                                .ConfigureAwait(false);

                        totalBytesRead += bytesRead;
                        contentLength = Math.Max(totalBytesRead, contentLength);
                        long time = DateTime.Now.Ticks - info.StartTime.Ticks;
                        long bytesPerSecond = (totalBytesRead * TimeSpan.TicksPerSecond) / Math.Max(1, time);
                        string estimatedTime = GetEstimatedTime(info, totalBytesRead, contentLength, bytesPerSecond);
                        // The 0–10 range covers URL lookup and response headers, and the body adds
                        // at most 99, so this loop reports at most 109 of 110. The full bar is
                        // left to the DownloadCompleted event. For example, 50 MB of 200 MB shows
                        // 10 + 25 = 35 of 110.
                        OnDownloadProgressChanged(info.Application, 10 + Math.Min((int)((totalBytesRead * 100) / contentLength), 99), 110, estimatedTime, contentLength, totalBytesRead, bytesPerSecond);
                    }
                }
            }
        }

        /// <summary>
        /// Gets the presigned download URL
        /// </summary>
        /// <param name="logger">The logger.</param>
        /// <param name="product">The product ID.</param>
        /// <param name="version">The product version.</param>
        /// <returns></returns>
        private async Task<string> GetDownloadUrl(ILoggerService logger, string product, Version version)
        {
            // Only the major and minor parts of the version are sent. Build and revision do not
            // affect which URL is returned.
            HttpResponseMessage response = await supportSiteHttpService.GetAsync(String.Format("installer/download-url/{0}?major={1}&minor={2}", product, version.Major, version.Minor));

            if (response.IsSuccessStatusCode == false)
            {
                logger.LogError(response, $"Failed to retrieve product '{product}' version '{version}'.");
                return null;
            }

            string responseBody = await response.Content.ReadAsStringAsync();
            // Json.NET matches property names case-insensitively by default, so "downloadUrl" also
            // fills DownloadUrl.
            var info = JsonConvert.DeserializeObject<GetPresignedUrlInfo>(responseBody);
            return info.DownloadUrl;

        }



        /// <summary>
        /// Ensures that the download folder exists.
        /// </summary>
        /// <param name="downloadFolder">The download folder.</param>
        private void EnsureDownloadFolderExists(String downloadFolder)
        {
            if (!Directory.Exists(downloadFolder))
            {
                Directory.CreateDirectory(downloadFolder);
            }
        }

        /// <summary>
        /// Creates a download folder for the specified application item.
        /// </summary>
        /// <param name="logger">The logger.</param>
        /// <param name="application">The application.</param>
        /// <param name="downloadFolder">The download folder.</param>
        /// <param name="useSubfolders">Set to true to create sub-folders for each download task.</param>
        /// <returns></returns>
        private string CreateDownloadFolder(ILoggerService logger, IApplicationItem application, String downloadFolder, Boolean useSubfolders)
        {
            // A per-product subfolder is used only when requested and when ProductID is non-empty.
            // Otherwise files go directly into downloadFolder.
            string directoryPath = useSubfolders && !String.IsNullOrEmpty(application.ProductID) ?
                                                    Path.Combine(downloadFolder, application.ProductID) : downloadFolder;

            try
            {
                if (!Directory.Exists(directoryPath))
                {
                    Directory.CreateDirectory(directoryPath);
                }

                // This is logged whether or not the folder already existed.
                logger.LogMessage("Created the directory " + directoryPath);

                return directoryPath;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to create the directory " + directoryPath + " because: " + ex.Message);

                // If the subfolder cannot be created, the download falls back to the parent folder
                // instead of failing.
                return downloadFolder;
            }
        }

        /// <summary>
        /// Creates the download process info for the specified application item.
        /// </summary>
        /// <param name="logger">The logger.</param>
        /// <param name="application">The application.</param>
        /// <param name="downloadFolder">The download folder.</param>
        /// <param name="useSubfolders">Set to true to create sub-folders for each download task.</param>
        /// <param name="installationAction">The installation action.</param>
        /// <returns></returns>
        private DownloadProcessInfo CreateDownloadProcessInfo(ILoggerService logger, IApplicationItem application, String downloadFolder, Boolean useSubfolders, InstallationAction installationAction)
        {
            string downloadDirectory = CreateDownloadFolder(logger, application, downloadFolder, useSubfolders);
            return new DownloadProcessInfo(application, downloadDirectory, installationAction);
        }

        /// <summary>
        /// Represents data for a download process.
        /// </summary>
        private class DownloadProcessInfo
        {
            public DownloadProcessInfo(IApplicationItem application, String downloadDirectory, InstallationAction installationAction)
            {
                Application = application;
                // StartTime is set when the info is built, before the folder check and URL lookup.
                // All rate and ETA figures are measured from here.
                StartTime = DateTime.Now;

                ICommandLineOptions options = DependencyInjector.GetService<ICommandLineOptions>();
                string fileName;
                if (!string.IsNullOrEmpty(application.PackagePath))
                {
                    // A local package keeps its own file name.
                    fileName = Path.GetFileName(application.PackagePath);
                }
                else
                {
                    // Only Uninstall names the file after the installed version. Every other
                    // action uses the available version.
                    var version = installationAction == InstallationAction.Uninstall ? application.InstalledVersion : application.AvailableVersion;
                    // The name has the form "<ProductID> <version>.exe", with a space between the
                    // parts.
                    fileName = $"{application.ProductID} {version}.exe";
                }

                DownloadFilePath = Path.Combine(downloadDirectory, fileName);
                ProgressCallbackCounter = 0;
            }

            /// <summary>
            /// Gets the application associated with this download.
            /// </summary>
            public IApplicationItem Application { get; private set; }
            /// <summary>
            /// Gets the HttpClient that is performing the HTTP requests.
            /// </summary>
            public HttpClient WebClient { get; private set; }
            /// <summary>
            /// Gets the start time of this download.
            /// </summary>
            public DateTime StartTime { get; private set; }
            /// <summary>
            /// Gets the path of the downloaded file.
            /// </summary>
            public String DownloadFilePath { get; private set; }

            public int ProgressCallbackCounter { get; set; }
        }

        /// <summary>
        /// Describes the presigned download URL response.
        /// </summary>
        private class GetPresignedUrlInfo
        {
            public string DownloadUrl { get; set; }
        }

        /// <summary>
        /// Creates the HttpClient used for downloading packages.
        /// </summary>
        /// <returns></returns>
        private HttpClient CreateHttpClient()
        {
            return new HttpClient();
        }

        /// <summary>
        /// Gets the estimated time of a download.
        /// </summary>
        /// <param name="info">The download process info.</param>
        /// <param name="bytesReceived">The number of bytes processed so far.</param>
        /// <param name="totalBytesToReceive">The total number of bytes.</param>
        /// <param name="bytesPerSecond">The ratio of processing bytes.</param>
        private string GetEstimatedTime(DownloadProcessInfo info, long bytesReceived, long totalBytesToReceive, long bytesPerSecond)
        {
            // Integer division gives whole seconds, and Math.Max(1, …) guards against a zero rate.
            // For example, 100 MiB left at 1 MiB/s is 100 s, which formats as "0:01:40".
            string timeRemaining = TimeSpan.FromSeconds(
                    (totalBytesToReceive - bytesReceived) / Math.Max(1, bytesPerSecond)).ToString("g");

            double progress, total, rate;
            string progressUnit, rateUnit;
            (progress, total, progressUnit) = FormatFileProgress(bytesReceived, totalBytesToReceive);
            (rate, rateUnit) = FormatTransferRate(bytesPerSecond);

            return string.Format(Properties.Resources.Download_TimeRemainingFormat, timeRemaining, progress.ToString("f1"), total.ToString("f1"), progressUnit, rate.ToString("f1"), rateUnit);
        }

        /// <summary>
        /// Formats the progress of a download.
        /// </summary>
        /// <param name="bytesProcessed">The bytes that have been processed.</param>
        /// <param name="bytesTotal">The total bytes that need to be processed.</param>
        /// <returns></returns>
        private Tuple<Double, Double, string> FormatFileProgress(long bytesProcessed, long bytesTotal)
        {
            Double processed = bytesProcessed;
            Double total = bytesTotal;
            String progressUnits = Properties.Resources.DataUnit_Bytes;

            // The unit is chosen from the total and applied to both numbers so they can be
            // compared. The checks are strictly greater than, so exactly 1024 bytes stays in
            // bytes. For example, 1,572,864 of 3,145,728 bytes shows as 1.5 of 3.0 MB.
            if (bytesTotal > GBThreshold)
            {
                processed /= GBThreshold;
                total = (bytesTotal / GBThreshold);
                progressUnits = Properties.Resources.DataUnit_Gigabytes;
            }
            else if (bytesTotal > MBThreshold)
            {
                processed /= MBThreshold;
                total = (bytesTotal / MBThreshold);
                progressUnits = Properties.Resources.DataUnit_Megabytes;
            }
            else if (bytesTotal > KBThreshold)
            {
                processed /= KBThreshold;
                total = (bytesTotal / KBThreshold);
                progressUnits = Properties.Resources.DataUnit_Kilobytes;
            }

            return Tuple.Create(processed, total, progressUnits);
        }

        /// <summary>
        /// Formats the download speed.
        /// </summary>
        /// <param name="bytesPerSecond">The number of bytes received per seconds.</param>
        /// <returns></returns>
        private Tuple<Double, string> FormatTransferRate(long bytesPerSecond)
        {
            Double rate = bytesPerSecond;
            String rateUnits = Properties.Resources.DataUnit_BytesPerSecond;

            // The rate picks its unit on its own, so it can differ from the progress unit, for
            // example MB of progress at KB/s.
            if (bytesPerSecond > GBThreshold)
            {
                rate = (bytesPerSecond / GBThreshold);
                rateUnits = Properties.Resources.DataUnit_GigabytesPerSecond;
            }
            else if (bytesPerSecond > MBThreshold)
            {
                rate = (bytesPerSecond / MBThreshold);
                rateUnits = Properties.Resources.DataUnit_MegabytesPerSecond;
            }
            else if (bytesPerSecond > KBThreshold)
            {
                rate = (bytesPerSecond / KBThreshold);
                rateUnits = Properties.Resources.DataUnit_KilobytesPerSecond;
            }

            return Tuple.Create(rate, rateUnits);
        }

        /// <summary>
        /// Raises the DownloadStarted event
        /// </summary>
        /// <param name="application">application</param>
        void OnDownloadStarted(IApplicationItem application)
        {
            if (DownloadStarted != null)
            {
                DownloadStarted.Invoke(this, new DownloadStartedEventArgs(application));
            }
        }

        /// <summary>
        /// Raises the DownloadProgressChanged event
        /// </summary>
        /// <param name="application">application</param>
        /// <param name="progress">progress</param>
        /// <param name="progressMaximum">progressMaximum</param>
        /// <param name="progressMessage">progressMessage</param>
        /// <param name="totalSize">totalSize</param>
        /// <param name="downloadedSize">downloadedSize</param>
        /// <param name="downloadingSpeed">downloadingSpeed</param>
        void OnDownloadProgressChanged(IApplicationItem application, int progress, int progressMaximum, String progressMessage, long? totalSize, long? downloadedSize, long? downloadingSpeed)
        {
            if (DownloadProgressChanged != null)
            {
                DownloadProgressChanged.Invoke(this, new DownloadProgressEventArgs(application, progress, progressMaximum, progressMessage, totalSize, downloadedSize, downloadingSpeed));
            }
        }

        /// <summary>
        /// Raises the DownloadCompleted event
        /// </summary>
        /// <param name="logger">logger</param>
        /// <param name="instanceItem">instanceItem</param>
        /// <param name="downloadedFilePath">downloadedFilePath</param>
        /// <param name="canceled">canceled</param>
        /// <param name="failed">failed</param>
        /// <param name="failureReason">failureReason</param>
        void OnDownloadCompleted(ILoggerService logger, InstallationInstanceItem instanceItem, string downloadedFilePath, Boolean canceled, Boolean failed = false, string failureReason = "")
        {
            // The file is deleted only on cancel or failure. A delete error is logged rather than
            // thrown, so DownloadCompleted is still raised.
            if (canceled || failed)
            {
                // Clean up the intermediate file
                try
                {
                    if (File.Exists(downloadedFilePath))
                    {
                        File.Delete(downloadedFilePath);
                    }
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Failed to delete " + downloadedFilePath + " because: " + ex.Message);
                }
            }

            if (DownloadCompleted != null)
            {
                // The event carries the path even when the file was just deleted. Subscribers
                // should check canceled and failed before using it.
                DownloadCompleted.Invoke(this, new DownloadCompletedEventArgs(logger, instanceItem, downloadedFilePath, canceled, failed, failureReason));
            }
        }

        public void Dispose()
        {
        }
    }
}
