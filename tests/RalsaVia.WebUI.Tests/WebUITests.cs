using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RalsaVia.WebUI.Tests
{
    /// <summary>
    /// Drives the running web UI (RalsaVia.WebUI.exe, see WebUIProcess) through its routes and /ws.
    /// </summary>
    public class WebUITests : IDisposable
    {
        private const string ProductId = "AdminHub"; // a product of the engine's release list (002 Releases resource)
        private const string UpgradeCode = "{08FECD9D-094D-5886-8E3F-F8C5A05B4045}";
        private const string SecondProductId = "WorkflowDesigner"; // another product of the release list
        // The engine caches install media machine-wide (CommonApplicationData, /usr/share under Mono) by product and version:
        // a version of its own keeps each test's package apart, and Dispose removes its cached copy.
        private readonly string _version = "1.0." + new Random().Next(1, 65000) + ".0";
        private WebUIProcess _webProcess;
        /// <summary>
        /// The first read of _web starts a default web UI. Tests that need arguments, a user or a
        /// prepare step must assign _webProcess before anything touches _web.
        /// </summary>
        private WebUIProcess _web => _webProcess ?? (_webProcess = new WebUIProcess());

        public void Dispose()
        {
            // The web UI is stopped first; then the cached copies of this test's version are
            // removed for both products.
            _webProcess?.Dispose();
            foreach (var productId in new[] { ProductId, SecondProductId })
                File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Obnevio", "LFInstaller", "InstallMediaCache", productId, _version + ".exe"));
        }

        private async Task<(HttpStatusCode Status, JToken Body)> SendAsync(HttpMethod method, string route, object body = null)
        {
            var request = new HttpRequestMessage(method, route);
            // Only requests with a body get content, sent as UTF-8 JSON.
            if (body != null) request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            var response = await _web.Http.SendAsync(request);
            var text = await response.Content.ReadAsStringAsync();
            // An empty response gives a null Body instead of a parse error. Any other body must be
            // valid JSON, or JToken.Parse throws.
            return (response.StatusCode, string.IsNullOrEmpty(text) ? null : JToken.Parse(text));
        }

        /// <summary>Offline mode, manual licensing, a local release feed (with one generated, trusted package).</summary>
        private async Task UseLocalFeedAsync(bool withPackage = true)
        {
            var feed = Path.Combine(_web.Root, "feed");
            // Without a package the feed folder is named in the settings but not created here.
            if (withPackage) CreatePackage(feed, _version, Path.Combine(_web.Root, "app"));
            // Every later step relies on the settings being accepted, so anything but 200 stops
            // the test here.
            var (status, _) = await SendAsync(HttpMethod.Put, "api/application/settings", new { Offline = true, LicensingMode = 3, LocalReleaseFeed = feed });
            Assert.Equal(HttpStatusCode.OK, status);
        }

        [Fact]
        public async Task Root_ServesThePageAndTheLocalizationScript()
        {
            var page = await _web.Http.GetAsync("");
            Assert.Equal("text/html", page.Content.Headers.ContentType.MediaType);
            Assert.Contains("api/application", await page.Content.ReadAsStringAsync());

            var script = await _web.Http.GetStringAsync("localization.js?culture=en");
            Assert.StartsWith("var localize = (function() {", script);
            Assert.Contains("\"Suite_Title_AdminHub\": \"Admin Hub\"", script);
        }

        [Fact]
        public async Task ListApplications_AnswersTheLocalReleaseFeed()
        {
            await UseLocalFeedAsync();

            var (status, body) = await SendAsync(HttpMethod.Get, "api/application");

            Assert.Equal(HttpStatusCode.OK, status);
            var app = Assert.Single(body);
            Assert.Equal(ProductId, (string)app["ProductID"]);
            Assert.Equal(_version, (string)app["AvailableVersion"]);
        }

        [Fact]
        public async Task Settings_RoundTripThroughTheRegistry()
        {
            var feed = Path.Combine(_web.Root, "feed");
            var (status, _) = await SendAsync(HttpMethod.Put, "api/application/settings",
                new { Offline = true, LicensingMode = 1, LFDSServer = "lfds.test", LFDSDatabase = "db1", LocalReleaseFeed = feed });
            var (_, settings) = await SendAsync(HttpMethod.Get, "api/application/settings");

            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Equal(1, (int)settings["LicensingMode"]);
            Assert.Equal("lfds.test", (string)settings["LFDSServer"]);
            Assert.Equal("db1", (string)settings["LFDSDatabase"]);
            Assert.True((bool)settings["IsOffline"]);
            Assert.Equal(feed, (string)settings["LocalReleaseFeed"]);
        }

        [Fact]
        public async Task UpdateSettings_WithoutApiKeyOnline_Answers400()
        {
            // Going online without an API key is refused. Data.Keyword names the missing setting.
            var (status, body) = await SendAsync(HttpMethod.Put, "api/application/settings", new { Offline = false, ApiKey = "", LicensingMode = 3 });

            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.Equal("Settings_Keyword_Api_Key", (string)body["Data"]["Keyword"]);
        }

        [Fact]
        public async Task EndpointTest_ReachesTheConfiguredReleaseFeed()
        {
            // The prepare step runs before the web UI starts, yet the port is already known. The
            // release feed URL therefore points at the web UI itself.
            _webProcess = new WebUIProcess(prepare: web => web.WriteSetting("releaseFeedUrl", $"http://localhost:{web.Port}/"));

            var (status, body) = await SendAsync(HttpMethod.Put, "api/application/endpoint/test", new { Type = 0 });

            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Equal($"http://localhost:{_web.Port}/", (string)body["Endpoint"]);
            Assert.True((bool)body["IsSuccessful"], (string)body["ErrorMessage"]);
        }

        [Fact]
        public async Task ApplicationConfig_UnknownProduct_CarriesTheResourceError()
        {
            // The feed is configured but empty. An unknown product still gets 200, with the error
            // on its own entry.
            await UseLocalFeedAsync(withPackage: false);
            var (status, body) = await SendAsync(HttpMethod.Post, "api/application/config",
                new { Products = new[] { new { ProductID = "NoSuchProduct", Version = "1.0" } } });

            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Equal("The application was not found.", (string)body["Products"][0]["ErrorMessage"]);
        }

        [Fact]
        public async Task CentralConfiguration_CreateUpdateGetDelete()
        {
            var file = Path.Combine(_web.Root, "central.json");
            File.WriteAllText(file, "[{\"Id\":\"FormsSetup\",\"Services\":[{\"Name\":\"svc\",\"DisplayName\":\"Service\",\"Account\":\"a\"}]}]");

            var (_, created) = await SendAsync(HttpMethod.Post, "api/centralconfiguration", new { Path = file });
            var id = (string)created["Id"];
            // Account changes from "a" to "b" and an install location is added. Both must be
            // written to the file, not only kept in memory.
            var (status, _) = await SendAsync(HttpMethod.Put, "api/centralconfiguration/" + id, new
            {
                Configurations = new[] { new { Id = "FormsSetup", Services = new[] { new { Name = "svc", Account = "b" } }, CustomInstallLocation = new { INSTALLDIR = "/opt/forms" } } }
            });
            var (_, read) = await SendAsync(HttpMethod.Get, "api/centralconfiguration/" + id);
            // Deleting the registration leaves the file on disk, which is read back further down.
            await SendAsync(HttpMethod.Delete, "api/centralconfiguration/" + id);
            var (_, list) = await SendAsync(HttpMethod.Get, "api/centralconfiguration");

            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Equal("b", (string)read["Configurations"][0]["Services"][0]["Account"]);
            Assert.Equal("/opt/forms", (string)JArray.Parse(File.ReadAllText(file))[0]["CustomInstallLocation"]["INSTALLDIR"]);
            Assert.Empty(list);
        }

        [Fact]
        public async Task CentralConfiguration_InvalidCustomInstallLocation_Answers400()
        {
            var (_, created) = await SendAsync(HttpMethod.Post, "api/centralconfiguration", new { Path = Path.Combine(_web.Root, "new.json") });

            var (status, body) = await SendAsync(HttpMethod.Put, "api/centralconfiguration/" + (string)created["Id"], new
            {
                Configurations = new[] { new { Id = "FormsSetup", CustomInstallLocation = new { INSTALLDIR = "relative/path" } } }
            });

            Assert.Equal(HttpStatusCode.BadRequest, status);
            // The error names "Forms", not the configuration Id "FormsSetup".
            Assert.Equal("Forms", (string)body["Data"]["Product"]);
        }

        [Fact]
        public async Task CentralConfiguration_TakesTheParentsFileOnce()
        {
            var file = Path.Combine(Path.GetTempPath(), "central-" + Guid.NewGuid().ToString("N") + ".json");
            // The file is only named, never created. The web UI receives it as the -file argument.
            _webProcess = new WebUIProcess("-file \"" + file + "\"");

            // The list is read twice and must still hold a single entry, so the -file argument is
            // added on the first read only.
            await SendAsync(HttpMethod.Get, "api/centralconfiguration");
            var (_, list) = await SendAsync(HttpMethod.Get, "api/centralconfiguration");

            var entry = Assert.Single(list);
            Assert.Equal(file, (string)entry["Path"]);
            Assert.True((bool)entry["OpenFromExternal"]);
        }

        [Fact]
        public async Task LaunchConfigHub_StartsTheInstalledConfigHubWithPidAndFile()
        {
            var hub = Path.Combine(_web.Root, "hub");
            Directory.CreateDirectory(hub);
            var exe = Path.Combine(hub, "DistributionPortalCentralConfig.exe");
            // The script writes its command-line arguments to args.txt, so the test can read how
            // the hub was started. It must exist before chmod marks it executable.
            File.WriteAllText(exe, $"#!/bin/sh\necho \"$@\" > \"{hub}/args.txt\"\n");
            Process.Start("chmod", $"+x \"{exe}\"").WaitForExit();
            // The web UI finds the hub through this entry's UpgradeCode and takes its folder from
            // InstallLocation. The ProductCode is fresh on every run.
            File.WriteAllText(Path.Combine(_web.Root, "msi-products.json"), JsonConvert.SerializeObject(new[]
            {
                new { ProductCode = "{" + Guid.NewGuid() + "}", UpgradeCode = "{AA2F6572-454D-429E-A06F-B3A3FF5278D7}", ProductName = "Config Hub", ProductVersion = "1.0.0.0", InstallLocation = hub }
            }));

            using (var ws = await _web.ConnectAsync())
            {
                await WebUIProcess.SendAsync(ws, new JObject { ["CommandType"] = "RalsaVia.WebUI.Services.LaunchConfigHubCommand", ["Id"] = 7, ["CentralConfigFile"] = "/data/central.json" });
                var reply = await WebUIProcess.ReceiveAsync(ws, "LaunchCentralConfigResult");
                Assert.Null((string)reply["Payload"]["ErrorMessage"]);
            }
            var args = Path.Combine(hub, "args.txt");
            // The hub starts after the reply is sent, so this polls for up to 100 × 100 ms = 10 s
            // for its arguments file.
            for (int i = 0; i < 100 && !File.Exists(args); i++) await Task.Delay(100);
            Assert.Equal($"-pid {_web.ParentId} -file /data/central.json", File.ReadAllText(args).Trim());
        }

        [Fact]
        public async Task BrowseLocation_AnswersTheFolderChosenInTheDialog()
        {
            using (var ws = await _web.ConnectAsync())
            {
                await WebUIProcess.SendAsync(ws, new JObject
                {
                    ["CommandType"] = "RalsaVia.WebUI.Services.BrowseLocationCommand", ["Id"] = 5, ["Description"] = "Pick", ["DefaultLocation"] = Path.Combine(_web.Root, "missing", "sub"),
                });
                // Waits until the dialog window exists, focuses it and presses Return to accept
                // the preselected folder.
                _web.XDoTool("search --sync --name \"^Browse For Folder$\" sleep 1 windowfocus key Return");

                var reply = await WebUIProcess.ReceiveAsync(ws, "SetLocation");
                Assert.Equal(_web.Root, (string)reply["Payload"]["Path"]); // the nearest existing folder of the default
            }
            // WaitForExit returning false means the web UI was still running 3 s after the dialog
            // closed.
            Assert.False(_web.Host.WaitForExit(3000)); // the dialog thread's Application.ExitThread must not end the web UI
        }

        [Fact]
        public async Task Ping_Echoes()
        {
            using (var ws = await _web.ConnectAsync())
            {
                // A reply with Ticks above the 1 sent shows the value came from the web UI, not a
                // copy of the request.
                await WebUIProcess.SendAsync(ws, new JObject { ["CommandType"] = "RalsaVia.WebUI.Services.PingCommand", ["Ticks"] = 1 });
                var reply = await WebUIProcess.ReceiveAsync(ws, "Ping");
                Assert.True((long)reply["Payload"]["Ticks"] > 1);
            }
        }

        [Fact]
        public async Task InstallationInstance_InstallsTheLocalPackageAndReportsOnTheWebSocket()
        {
            await UseLocalFeedAsync();
            using (var ws = await _web.ConnectAsync())
            {
                var (_, instance) = await SendAsync(HttpMethod.Post, "api/installationinstance",
                    new { Products = new[] { new { ProductID = ProductId, Action = 0 } } });
                var id = (string)instance["Id"];
                // Null download path and central config file, plus an empty configuration, leave
                // every choice to the instance's defaults.
                var (status, _) = await SendAsync(HttpMethod.Post, $"api/installationinstance/{id}/continue",
                    new { DownloadPath = (string)null, CentralConfigFile = (string)null, Configuration = new { } });
                Assert.Equal(HttpStatusCode.OK, status);

                JObject message;
                do
                {
                    message = await WebUIProcess.ReceiveAsync(ws, "InstallationLog", 180);
                } while ((int)message["Payload"]["MessageType"] != 12); // InstallLog_AllActionsComplete

                var (_, done) = await SendAsync(HttpMethod.Get, "api/installationinstance/" + id);
                Assert.True((bool)done["IsComplete"]);
                Assert.Null((string)done["Items"][0]["FailureReason"]);
                // The installed product's name appears in the product list only once the install
                // has been recorded.
                Assert.Contains("Obnevio Admin Hub", File.ReadAllText(Path.Combine(_web.Root, "msi-products.json")));
            }
        }

        [Fact]
        public async Task InstallationInstance_OfTwoProducts_InstallsBoth()
        {
            // Both packages share this test's version and feed folder, so the feed lists both
            // products.
            CreatePackage(Path.Combine(_web.Root, "feed"), _version, Path.Combine(_web.Root, "app2"), SecondProductId, "{5B900CB6-053E-5AB9-9D46-EA1093A00FAA}", "Obnevio Workflow Designer");
            await UseLocalFeedAsync();
            using (var ws = await _web.ConnectAsync())
            {
                var (_, instance) = await SendAsync(HttpMethod.Post, "api/installationinstance",
                    new { Products = new[] { new { ProductID = ProductId, Action = 0 }, new { ProductID = SecondProductId, Action = 0 } } });
                var id = (string)instance["Id"];
                await SendAsync(HttpMethod.Post, $"api/installationinstance/{id}/continue",
                    new { DownloadPath = (string)null, CentralConfigFile = (string)null, Configuration = new { } });

                JObject message;
                do
                {
                    message = await WebUIProcess.ReceiveAsync(ws, "InstallationLog", 120); // both extractions end together and queue their items at once
                } while ((int)message["Payload"]["MessageType"] != 12); // InstallLog_AllActionsComplete

                var products = File.ReadAllText(Path.Combine(_web.Root, "msi-products.json"));
                Assert.Contains("Obnevio Admin Hub", products);
                Assert.Contains("Obnevio Workflow Designer", products);
            }
        }

        [Fact]
        public async Task InstallationInstance_OfAFeedProductAndALocalPackage_KeepsEachProductsAction()
        {
            await UseLocalFeedAsync();
            // This package stays outside the feed and reaches the instance only through
            // PackagePath.
            var package = CreatePackage(Path.Combine(_web.Root, "packages"), _version, Path.Combine(_web.Root, "app2"), SecondProductId, "{5B900CB6-053E-5AB9-9D46-EA1093A00FAA}", "Obnevio Workflow Designer");

            var (_, instance) = await SendAsync(HttpMethod.Post, "api/installationinstance", new
            {
                Products = new object[] { new { ProductID = ProductId, Action = 2 }, new { ProductID = SecondProductId, Action = 0, PackagePath = package } } // DownloadOnly, Install
            });

            var items = instance["Items"];
            // Single fails if a product is missing or listed twice. Each item must keep the Action
            // it was requested with.
            Assert.Equal(2, (int)items.Single(x => (string)x["Application"]["ProductID"] == ProductId)["Action"]);
            Assert.Equal(0, (int)items.Single(x => (string)x["Application"]["ProductID"] == SecondProductId)["Action"]);
        }

        [Fact]
        public async Task OpenDownloadFolderAndInstallationLog_HandTheirFoldersToTheShell()
        {
            await UseLocalFeedAsync();
            var downloads = Path.Combine(_web.Root, "home", "Downloads"); // an instance's default download folder
            Directory.CreateDirectory(downloads);
            using (var ws = await _web.ConnectAsync())
            {
                var (_, instance) = await SendAsync(HttpMethod.Post, "api/installationinstance",
                    new { Products = new[] { new { ProductID = ProductId, Action = 0 } } });
                var id = (string)instance["Id"];
                // The folder is opened before the instance runs, so it must already exist (created
                // above).
                var (folder, _) = await SendAsync(HttpMethod.Post, $"api/installationinstance/{id}/action", new { Action = 0 }); // OpenDownloadFolder
                await SendAsync(HttpMethod.Post, $"api/installationinstance/{id}/continue",
                    new { DownloadPath = (string)null, CentralConfigFile = (string)null, Configuration = new { } });
                JObject message;
                do
                {
                    message = await WebUIProcess.ReceiveAsync(ws, "InstallationLog", 180);
                } while ((int)message["Payload"]["MessageType"] != 12); // InstallLog_AllActionsComplete
                var (_, done) = await SendAsync(HttpMethod.Get, "api/installationinstance/" + id);
                var logPath = (string)done["Items"][0]["LogPath"];

                var (log, _) = await SendAsync(HttpMethod.Post, "api/installationinstance/log", new { LogPath = logPath });
                // The test root is not an installation log path, so this request must be refused
                // with 400.
                var (outside, _) = await SendAsync(HttpMethod.Post, "api/installationinstance/log", new { LogPath = _web.Root });

                Assert.Equal(HttpStatusCode.OK, folder);
                Assert.Equal(HttpStatusCode.OK, log);
                Assert.Equal(HttpStatusCode.BadRequest, outside);
                // Polls for up to 10 s until both openings are recorded. The expected order is the
                // download folder first, then the log.
                for (int i = 0; i < 100 && (!File.Exists(_web.Opened) || File.ReadAllLines(_web.Opened).Length < 2); i++) await Task.Delay(100);
                Assert.Equal(new[] { downloads, logPath }, File.ReadAllLines(_web.Opened));
            }
        }

        [Fact]
        public async Task DeleteInstallationInstance_RemovesIt()
        {
            await UseLocalFeedAsync();
            var (_, instance) = await SendAsync(HttpMethod.Post, "api/installationinstance",
                new { Products = new[] { new { ProductID = ProductId, Action = 0 } } });
            var route = "api/installationinstance/" + (string)instance["Id"];

            var (deleted, _) = await SendAsync(HttpMethod.Delete, route);
            var (status, _) = await SendAsync(HttpMethod.Get, route);
            var (_, list) = await SendAsync(HttpMethod.Get, "api/installationinstance");

            Assert.Equal(HttpStatusCode.OK, deleted);
            Assert.Equal(HttpStatusCode.NotFound, status);
            Assert.Empty(list);
        }

        [Fact]
        public async Task CloseDialogAction_EndsTheWebUI()
        {
            await UseLocalFeedAsync();
            var (_, instance) = await SendAsync(HttpMethod.Post, "api/installationinstance",
                new { Products = new[] { new { ProductID = ProductId, Action = 0 } } });

            await SendAsync(HttpMethod.Post, $"api/installationinstance/{(string)instance["Id"]}/action", new { Action = 1 });

            Assert.True(_web.Host.WaitForExit(20000));
            Assert.Equal(0, _web.Host.ExitCode);
        }

        [Fact]
        public async Task RestartPortalCommand_EndsWithPortalRestart()
        {
            using (var ws = await _web.ConnectAsync())
            {
                await WebUIProcess.SendAsync(ws, new JObject { ["CommandType"] = "RalsaVia.WebUI.Services.RestartPortalCommand" });

                Assert.True(_web.Host.WaitForExit(20000));
                // The process exit status keeps only the low 8 bits here, so the expected value is
                // 100005 & 0xFF = 165.
                Assert.Equal(100005 & 0xFF, _web.Host.ExitCode); // WebUIProcessExitCodes.PortalRestart, 8 bits on Linux
            }
        }

        [Fact]
        public void ParentExit_EndsTheWebUI()
        {
            // True once the web UI has exited after its parent ended.
            Assert.True(_web.EndParent());
            Assert.Equal(0, _web.Host.ExitCode);
        }

        // Not root, so not elevated: AdminHub requires elevation (engine release list), so the instance goes to a worker.
        private const string NonElevatedUser = "nobody:nogroup";

        [Fact]
        public async Task InstallationInstanceNeedingElevation_RunsInAWorkerAndReportsOnTheMastersWebSocket()
        {
            _webProcess = new WebUIProcess(user: NonElevatedUser);
            await UseLocalFeedAsync();
            using (var ws = await _web.ConnectAsync())
            {
                var id = await CreateWorkerInstanceAsync();
                // Looked up before continuing, so the handle is held while the worker runs and can
                // be checked for exit after the delete.
                var worker = FindWorker(id);
                var (status, _) = await SendAsync(HttpMethod.Post, $"api/installationinstance/{id}/continue",
                    new { DownloadPath = (string)null, CentralConfigFile = (string)null, Configuration = new { } });
                Assert.Equal(HttpStatusCode.OK, status);

                JObject message;
                do
                {
                    message = await WebUIProcess.ReceiveAsync(ws, "InstallationLog", 180); // relayed from the worker's /ws
                } while ((int)message["Payload"]["MessageType"] != 12); // InstallLog_AllActionsComplete

                var (_, done) = await SendAsync(HttpMethod.Get, "api/installationinstance/" + id);
                Assert.True((bool)done["IsComplete"]);
                Assert.Null((string)done["Items"][0]["FailureReason"]);
                Assert.Contains("Obnevio Admin Hub", File.ReadAllText(Path.Combine(_web.Root, "msi-products.json")));
                var (deleted, _) = await SendAsync(HttpMethod.Delete, "api/installationinstance/" + id);
                Assert.Equal(HttpStatusCode.OK, deleted);
                // The worker ends once its instance is deleted.
                Assert.True(HasExited(worker));
            }
        }

        [Fact]
        public async Task InstallationInstanceNeedingElevation_CancelAndDeleteReachTheWorker()
        {
            _webProcess = new WebUIProcess(user: NonElevatedUser);
            await UseLocalFeedAsync();
            var id = await CreateWorkerInstanceAsync();
            var worker = FindWorker(id);

            var (canceled, _) = await SendAsync(HttpMethod.Post, $"api/installationinstance/{id}/cancel", new { Items = (object)null });
            var (_, instance) = await SendAsync(HttpMethod.Get, "api/installationinstance/" + id);
            var (deleted, _) = await SendAsync(HttpMethod.Delete, "api/installationinstance/" + id);

            Assert.Equal(HttpStatusCode.OK, canceled);
            // Read right after the cancel, while the worker is still running.
            Assert.True((bool)instance["Items"][0]["IsCanceling"]);
            Assert.Equal(HttpStatusCode.OK, deleted);
            Assert.True(HasExited(worker)); // its instance is gone
            Assert.Equal(HttpStatusCode.NotFound, (await SendAsync(HttpMethod.Get, "api/installationinstance/" + id)).Status);
        }

        [Fact]
        public void Worker_WithoutItsDataFile_ExitsWithErrorReadingDataFile()
        {
            // A HOME of its own keeps any data file of other runs out of the worker's reach.
            var home = Path.Combine(Path.GetTempPath(), "webui-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(home);
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RalsaVia.WebUI.exe");
            // xvfb-run -a picks a free display. Port 0 is passed, the test process is the parent,
            // and the instance id is new, so no data file exists for it.
            var psi = new ProcessStartInfo("xvfb-run", $"-a mono \"{exe}\" -port:0 -pid:{Process.GetCurrentProcess().Id} -instance:{Guid.NewGuid()}") { UseShellExecute = false };
            psi.EnvironmentVariables["HOME"] = home;
            using (var worker = Process.Start(psi))
            {
                Assert.True(worker.WaitForExit(60000));
                // The exit status keeps only the low 8 bits, so this expects 100001 & 0xFF = 161.
                Assert.Equal(100001 & 0xFF, worker.ExitCode); // WebUIProcessExitCodes.ErrorReadingDataFile, 8 bits on Linux
            }
            // Reached only when both assertions pass.
            Directory.Delete(home, true);
        }

        /// <summary>A new instance of ProductId, once the master's worker answers for it.</summary>
        private async Task<string> CreateWorkerInstanceAsync()
        {
            var (_, instance) = await SendAsync(HttpMethod.Post, "api/installationinstance",
                new { Products = new[] { new { ProductID = ProductId, Action = 0 } } });
            var id = (string)instance["Id"];
            // Polls 120 times at 500 ms, so the worker has about 60 s to answer. The exception
            // carries the web UI's output.
            for (int i = 0; i < 120; i++)
            {
                var (status, body) = await SendAsync(HttpMethod.Get, "api/installationinstance/" + id);
                // The instance is ready only when it reports Created and has at least one item.
                // Until then the worker has not taken it over.
                if (status == HttpStatusCode.OK && (bool)body["Created"] && body["Items"].Any()) return id; // the worker's instance
                await Task.Delay(500);
            }
            throw new InvalidOperationException("No worker answered: " + _web.Output);
        }

        /// <summary>Whether the process ends within 20 s (Mono's WaitForExit does not wait for a process it did not start).</summary>
        private static bool HasExited(Process process)
        {
            // 200 checks at 100 ms give the 20 s stated above.
            for (int i = 0; i < 200 && !process.HasExited; i++) System.Threading.Thread.Sleep(100);
            return process.HasExited;
        }

        /// <summary>The worker process of an instance (RalsaVia.WebUI.exe ... -instance:ID).</summary>
        private static Process FindWorker(string id)
        {
            // Scans /proc for numeric process folders whose cmdline holds this instance id. Single
            // throws when no process matches or more than one does.
            return Directory.GetDirectories("/proc").Select(Path.GetFileName).Where(d => d.All(char.IsDigit)).Where(d =>
            {
                try { return File.ReadAllText($"/proc/{d}/cmdline").Contains("-instance:" + id); }
                catch (IOException) { return false; }
            }).Select(d => Process.GetProcessById(int.Parse(d))).Single();
        }

        /// <summary>
        /// A local package "&lt;ProductId&gt; &lt;Version&gt;.exe" as the engine takes one: a 7-Zip self-extractor (p7zip's
        /// 7zCon.sfx + a 7z archive) of package.manifest and an ".msi" for the Windows Installer stand-in; its hash goes into
        /// the trust catalogue of the Authenticode stand-in as Obnevio's. The product installs per machine (ALLUSERS=1), as products
        /// needing elevation do: the Windows Installer stand-in enters it in the web UI's machine registry (HKLM).
        /// </summary>
        private string CreatePackage(string folder, string version, string installDir, string productId = ProductId, string upgradeCode = UpgradeCode, string name = "Obnevio Admin Hub")
        {
            // The content folder is per product and is reused by later calls for the same product.
            // Its archive sits beside it as "<folder>.7z".
            var content = Path.Combine(_web.Root, "content", productId);
            Directory.CreateDirectory(content);
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(content, "package.manifest"), JsonConvert.SerializeObject(new
            {
                ID = productId, Name = name, Version = version, InstallerFile = productId + ".msi", PackageType = "LFMsi",
                PackageTypeVersion = 2, LaunchUnattended = true, RequiresElevation = false, Prereqs = new object[0], Preambles = new object[0],
            }));
            File.WriteAllText(Path.Combine(content, productId + ".msi"), JsonConvert.SerializeObject(new
            {
                Property = new Dictionary<string, string>
                {
                    ["ProductCode"] = "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}", ["UpgradeCode"] = upgradeCode,
                    ["ProductName"] = name, ["ProductVersion"] = version, ["ALLUSERS"] = "1", ["INSTALLDIR"] = installDir,
                },
                Feature = new Dictionary<string, int> { ["Main"] = 1 },
                File = new Dictionary<string, string> { ["readme.txt"] = "Admin Hub " + version },
            }));
            var archive = content + ".7z";
            // Runs in the content folder and adds ".", so package.manifest and the .msi sit at the
            // archive's top level. Reading stdout to the end before WaitForExit keeps 7z from
            // blocking on a full pipe.
            using (var zip = Process.Start(new ProcessStartInfo("7z", $"a -bd -y \"{archive}\" .") { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = content }))
            {
                zip.StandardOutput.ReadToEnd();
                zip.WaitForExit();
            }
            var package = Path.Combine(folder, $"{productId} {version}.exe");
            // The self-extractor stub comes first and the 7z archive follows it byte for byte.
            File.WriteAllBytes(package, File.ReadAllBytes("/usr/lib/p7zip/7zCon.sfx").Concat(File.ReadAllBytes(archive)).ToArray());
            Process.Start("chmod", $"+x \"{package}\"").WaitForExit();

            using (var sha = SHA256.Create())
            {
                // Adds one line per package: the SHA-256 of the final package bytes as uppercase
                // hex without dashes, then the signer subject. It must run after the file is
                // complete.
                File.AppendAllText(_web.TrustCatalog, BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(package))).Replace("-", "") + " CN=Obnevio Inc., O=Obnevio Inc., C=US\n");
            }
            return package;
        }
    }
}
