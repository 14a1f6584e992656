/*
 * Launches the local web app process on a free loopback port, waits until it answers over HTTP,
 * and reports through three static events: process exit, connection failure and log text.
 * StartWebAppAsync returns the local URL whether or not the server responded; a failed wait is
 * reported only through ExceptionOccurs. ShowHelp opens a URL in the system's handler only after
 * IsAValidObnevioURL accepts it. The three event args classes carry the exit code, message or log
 * line to subscribers.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace RalsaVia.UI
{
    public class PluginExitEventArgs : EventArgs
    {
        public PluginExitEventArgs(int exitCode)
        {
            ExitCode = exitCode;
        }

        /// <summary>
        /// The raw process exit code, which a subscriber compares against its restart code.
        /// </summary>
        public int ExitCode { get; set; }
    }

    public class PluginExceptionEventArgs : EventArgs
    {
        public PluginExceptionEventArgs(string message)
        {
            Message = message;
        }

        public string Message { get; set; }
    }

    public class UILogEventArgs : EventArgs
    {
        public UILogEventArgs(string log)
        {
            Log = log;
        }

        public string Log { get; set; }
    }

    static class UIUtils
    {
        /// <summary>
        /// The main window passes in its Window handle so that our
        /// ILDirect process knows which main window to send messages to.
        /// </summary>
        public static async Task<string> StartWebAppAsync(string webUIFile, long windowHandle = -1)
        {
            // Since any port would do, we get any available port by passing in 0, then decide what port
            // to use.
            var port = GetRandomAvailablePort();

            //Here we send our parent (ILPluginWindow) process's process id to ILDirect, so the ILDirect process will exit when our hostform closes.
            //ILPluginWindow may be hosted in another UI program itself.
            int parentProcessId = Process.GetCurrentProcess().Id;

            //Start the external ILDirect process
            var p = Process.Start(new ProcessStartInfo
            {
                FileName = webUIFile,
                Arguments = $"-port:{port}" + $" -pid:{parentProcessId}" + (windowHandle < 0? "" : $" -wid:{windowHandle}"),
                UseShellExecute = true
            });
            // For port 50123, process id 4242 and the default handle -1, the arguments are
            // "-port:50123 -pid:4242", and a non-negative handle adds " -wid:<handle>". Exited is
            // raised only with EnableRaisingEvents set; it forwards the exit code through
            // ApplicationExit with a null sender.
            p.EnableRaisingEvents = true;
            p.Exited += (s, e) =>
            {
                int exitCode = (s as Process).ExitCode;
                ApplicationExit?.Invoke(null, new PluginExitEventArgs(exitCode));
            };

            var url = $"http://localhost:{port}";

            LogMessage($"Web server url: {url}.");

            // Wait if ILDirect process is still being created.
            string readyTimeoutValueName = "WebServerReadyTimeout";
            string registryKeyPath = @"Software\Obnevio\DistributionPortal";
            // The default wait is two minutes; a positive "WebServerReadyTimeout" value under HKLM
            // replaces it in seconds, so 30 gives 30 seconds, while 0, a negative number or no
            // value keeps the default.
            TimeSpan timeout = TimeSpan.FromMinutes(2);

            using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default))
            {
                using (RegistryKey key = hklm.OpenSubKey(registryKeyPath))
                {
                    var value = key?.GetValue(readyTimeoutValueName);
                    if (value != null)
                    {
                        int timeoutFromRegistry = Convert.ToInt32(value);
                        if (timeoutFromRegistry > 0)
                        {
                            timeout = TimeSpan.FromSeconds(timeoutFromRegistry);
                        }
                    }
                }
            }

            // A failure is only reported through the event; the URL is still returned, so the
            // caller goes on to navigate to it.
            var success = await WaitUntilEndpointIsListeningAsync(url, timeout);
            if (!success)
            {
                ExceptionOccurs?.Invoke(null, new PluginExceptionEventArgs("FailedConnectWebServer"));
            }
            return url;
        }

        public static int GetRandomAvailablePort()
        {
            // Binding to port 0 lets the OS pick a free loopback port; the listener is stopped so
            // the web app can bind to that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static void ShowHelp(string url)
        {
            // Only URLs the check accepts are started, and failures to start them are ignored.
            if (IsAValidObnevioURL(url))
            {
                try
                {
                    Process.Start(url);
                }
                catch (Exception)
                { }
            }
        }

        //Wait until ILDirect listening at 'http://localhost:12345/'
        private static async Task<bool> WaitUntilEndpointIsListeningAsync(string url, TimeSpan timeout)
        {
            // The start time is taken on the first pass, so the deadline counts from the first
            // request.
            DateTime? startTime = null;

            using (var client = new HttpClient())
            {
                // Each request may itself run up to the whole timeout, so one hanging request can
                // use the full wait.
                client.Timeout = timeout;

                while (true)
                {
                    if (!startTime.HasValue)
                    {
                        startTime = DateTime.UtcNow;
                    }
                    else if (DateTime.UtcNow - startTime > timeout)
                    {
                        return false;
                    }

                    try
                    {
                        //Check if the url is listening
                        var response = await client.GetAsync(url);

                        if (response.IsSuccessStatusCode)
                        {
                            LogMessage($"Connected to {url}.");
                            return true;
                        }
                        else
                        {
                            LogMessage($"Failed to connect to {url}. StatusCode: {response.StatusCode}. Details: {response.Content}");
                        }
                    }
                    catch (Exception ex)
                    {
                        LogMessage($"Failed to connect to {url}. Error message:{ex}");
                    }

                    // Polls every 100 ms: a non-success status or an exception is logged and
                    // retried until the deadline passes.
                    await Task.Delay(TimeSpan.FromMilliseconds(100));
                }
            }
        }

        //Check whether the url is valid Obnevio url.
        private static bool IsAValidObnevioURL(string url)
        {
            try
            {
                // A relative or malformed URL throws here and yields false.
                var uri = new Uri(url);
                if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
                {
                    return false;
                }
                var host = uri.Host;
                // The host must be obnevio.com or end in ".obnevio.com", ignoring case, so
                // "docs.obnevio.com" passes and "obnevio.com.example.net" does not.
                bool isObnevioHost = string.Equals(host, "obnevio.com", StringComparison.OrdinalIgnoreCase)
                    || host.EndsWith(".obnevio.com", StringComparison.OrdinalIgnoreCase);
                // An http or https URL on any host is also accepted when its path is exactly
                // "/lfds/", ignoring case.
                if (isObnevioHost || uri.AbsolutePath.ToLower() == "/lfds/" || uri.LocalPath.ToLower() == "/lfds/")
                {
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                //forget it
            }
            return false;
        }

        private static void LogMessage(string message)
        {
            // With no subscriber the message is dropped.
            WriteLogs?.Invoke(null, new UILogEventArgs(message));
        }

        public static event EventHandler<PluginExitEventArgs> ApplicationExit;
        public static event EventHandler<PluginExceptionEventArgs> ExceptionOccurs;
        public static event EventHandler<UILogEventArgs> WriteLogs;
    }
}
