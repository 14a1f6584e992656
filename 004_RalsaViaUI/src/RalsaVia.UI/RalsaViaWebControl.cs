/*
 * Hosts the local web UI in a WebView2 browser that fills the control. Construction subscribes to
 * the static UIUtils events and starts an async initialization. That initialization launches the
 * web app, waits for it, then creates the browser environment and navigates to the returned local
 * URL. Exit events from the web app close the host form, tagging it "RequireRestart" for the
 * restart exit code; exception events show a message box, and log events go to UILogger. Closing
 * the form is first held back while the web app is asked about unfinished installations, and the
 * user may then cancel the close.
 */
using RalsaVia.Abstraction;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RalsaVia.UI
{
    public partial class RalsaViaWebControl : UserControl
    {
        public RalsaViaWebControl()
        {
            // The events are static, so these subscriptions outlive any single instance; the shown
            // code never removes them.
            UIUtils.ApplicationExit += WebControl_ExitApplication;
            UIUtils.ExceptionOccurs += WebControl_ExceptionOccurs;
            UIUtils.WriteLogs += WebControl_WriteUILogs;

            InitializeComponent();
            // This is async void, so the constructor returns before the web app is started or the
            // browser exists.
            InitializeChromium();
        }

        private const int RequireRestartExitCode = WebUIProcessExitCodes.PortalRestart;

        private WebView2 browser;

        private string _url;
        private Form _hostForm;

        private async void InitializeChromium()
        {
            // Start web app.
            _url = await UIUtils.StartWebAppAsync(PathConstants.RalsaViaWebUIFile);

            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            FreeConsole();

            // This runs after the first await, so the control must already be on a form by then;
            // the form is kept for the exit handlers and the closing check.
            _hostForm = this.FindForm();
            _hostForm.FormClosing += Form_FormClosing;

            browser = new WebView2
            {
                Dock = DockStyle.Fill,
            };

            //Wait until initialized
            CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(GetWebView2RuntimeLocation(), Path.Combine(PathConstants.InstallerFolder, "WebView2Cache"));
            // A null runtime folder from GetWebView2RuntimeLocation leaves WebView2 to its default
            // installed-runtime lookup; browser data goes under the installer folder's
            // WebView2Cache.
            await browser.EnsureCoreWebView2Async(env);

            // Links that would open a new window are routed to CoreWebView2_NewWindowRequested and
            // never get a WebView2 popup.
            browser.CoreWebView2.NewWindowRequested += new EventHandler<CoreWebView2NewWindowRequestedEventArgs>(CoreWebView2_NewWindowRequested);
            browser.CoreWebView2.Navigate(_url);
            browser.CoreWebView2.Settings.IsZoomControlEnabled = false;

            browser.NavigationCompleted += (sender, args) =>
            {
                // Set focus to the web browser.
                browser.Focus();
            };

            browser.CoreWebView2.ContextMenuRequested += (sender, args) =>
            {
                // Disable context menu requests, including right-click.
                args.Handled = true;
            };

            // Turn off Dev Tools functionality.
            browser.CoreWebView2.Settings.AreDevToolsEnabled = false;

            // The browser is added only once its core is ready, so the control stays empty until
            // then.
            Controls.Add(browser);
        }

        //Close the host form
        private void WebControl_ExitApplication(object sender, PluginExitEventArgs e)
        {
            // The exit event comes from Process.Exited, which is raised off the UI thread, so the
            // handler re-posts itself to the control's thread before touching the form.
            if (InvokeRequired)
            {
                BeginInvoke(new Action<object, PluginExitEventArgs>(WebControl_ExitApplication), sender, e);
                return;
            }

            // Linux keeps only the low 8 bits of an exit code (100005 arrives as 165).
            if(e.ExitCode == RequireRestartExitCode || (Environment.OSVersion.Platform == PlatformID.Unix && e.ExitCode == (RequireRestartExitCode & 0xFF)))
            {
                // The tag is set here and cleared in ConfirmCloseAsync; whatever owns the form
                // reads it after the form closes.
                _hostForm.Tag = "RequireRestart";
            }

            _hostForm.Close();
        }

        //Close the host form
        private void WebControl_ExceptionOccurs(object sender, PluginExceptionEventArgs e)
        {
            // Exception events can also arrive off the UI thread, so they are marshalled the same
            // way.
            if (InvokeRequired)
            {
                BeginInvoke(new Action<object, PluginExceptionEventArgs>(WebControl_ExceptionOccurs), sender, e);
                return;
            }

            // "FailedConnectWebServer" is what StartWebAppAsync raises when the server never
            // answered; it gets a localized message, and any other text is shown as is.
            if (e.Message == "FailedConnectWebServer")
            {
                MessageBox.Show(Properties.Resources.Exception_Failed_To_Connect_To_Web_Server);
            }
            else
            {
                MessageBox.Show(e.Message);
            }
        }

        private void WebControl_WriteUILogs(object sender, UILogEventArgs e)
        {
            UILogger.LogMessage(e.Log);
        }

        private string GetWebView2RuntimeLocation()
        {
            // Check WebView2 installed at HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}
            var localMachineKeyPath = @"SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";
            // The machine-wide registration is tried first, then the per-user one. Each needs a
            // parseable "pv" version at or above WebView2RuntimeVersionRequired, a "location"
            // value, and an existing folder.
            using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(localMachineKeyPath))
            {
                if (key != null)
                {
                    var version = key.GetValue("pv") as string;

                    if (!string.IsNullOrEmpty(version))
                    {
                        Version parsedVersion;
                        if (System.Version.TryParse(version, out parsedVersion) && parsedVersion >= WebView2RuntimeVersionRequired)
                        {
                            var location = key.GetValue("location") as string;

                            if (!string.IsNullOrEmpty(location))
                            {
                                var runtimePath = Path.Combine(location, version);

                                if (Directory.Exists(runtimePath))
                                {
                                    return runtimePath;
                                }
                            }
                        }
                    }
                }
            }

            // Check WebView2 installed at HKEY_CURRENT_USER\SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}
            var currentUserKeyPath = @"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";
            using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(currentUserKeyPath))
            {
                if (key != null)
                {
                    var version = key.GetValue("pv") as string;

                    if (!string.IsNullOrEmpty(version))
                    {
                        Version parsedVersion;
                        if (System.Version.TryParse(version, out parsedVersion) && parsedVersion >= WebView2RuntimeVersionRequired)
                        {
                            var location = key.GetValue("location") as string;

                            if (!string.IsNullOrEmpty(location))
                            {
                                var runtimePath = Path.Combine(location, version);

                                if (Directory.Exists(runtimePath))
                                {
                                    return runtimePath;
                                }
                            }
                        }
                    }
                }
            }
            // Null when neither registration qualifies.
            return null;
        }

        private void CoreWebView2_NewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            //Here we can check for valid Obnevio urls, and open with a new desktop brower if it is a valid url otherwise cancel request.
            //Cancel request is the better option as user will be not going to an insecure url if it isn't valid.
            e.Handled = true;
            // Setting Handled stops WebView2 from opening its own window; ShowHelp opens the URL
            // only if it passes the host and path check.
            UIUtils.ShowHelp(e.Uri);
        }

        [DllImport("kernel32.dll")]
        static extern bool FreeConsole();

        private async void Form_FormClosing(object sender, FormClosingEventArgs e)
        {
            // The close is cancelled up front because the event args are read once the handler
            // reaches its first await. On confirmation the handler unhooks itself and closes the
            // form again, and that second close is not intercepted.
            e.Cancel = true;
            if(await ConfirmCloseAsync())
            {
                _hostForm.FormClosing -= Form_FormClosing;
                _hostForm.Close();
            }
            else
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Minimum runtime version accepted from the registry; an older registered runtime folder
        /// is not used.
        /// </summary>
        public static Version WebView2RuntimeVersionRequired = new Version(135, 0, 3179, 73);

        private async Task<bool> ConfirmCloseAsync()
        {
            try
            {
                // Check whether there's any running installation instances. If yes, pop up a confirmation.
                HttpClient client = new HttpClient();

                // Asks the web app's "/api/installationinstance" endpoint for its installation
                // instances as a JSON list.
                var response = client.GetAsync(_url + "/api/installationinstance").Result;
                if (response.IsSuccessStatusCode)
                {
                    var content = await response.Content.ReadAsStringAsync();
                    var list = Newtonsoft.Json.JsonConvert.DeserializeObject<List<ExistingInstance>>(content);

                    // Only entries with IsComplete false count: for three entries with one
                    // incomplete, the count is 1 and the user is asked.
                    int runningInstanceCount = list.Where(x => !x.IsComplete).Count();

                    if (runningInstanceCount > 0)
                    {
                        DialogResult result = MessageBox.Show(this, Properties.Resources.ExitRunningInstallationConfirm_Description, Properties.Resources.ExitRunningInstallationConfirm_Title, MessageBoxButtons.YesNo, MessageBoxIcon.Question);

                        if (result == DialogResult.No)
                        {
                            // Declining clears any "RequireRestart" tag, so the form stays open
                            // without a pending restart marker.
                            _hostForm.Tag = string.Empty;
                            return false;
                        }
                    }
                }
            }
            catch { }
            // A failed request, a non-success status or any exception all end here and allow the
            // close.
            return true;
        }

        /// <summary>
        /// Only IsComplete is read from each JSON entry; Json.NET ignores other properties by
        /// default.
        /// </summary>
        private sealed class ExistingInstance
        {
            public bool IsComplete { get; set; }
        }
    }
}
