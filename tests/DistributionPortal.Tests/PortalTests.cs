using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace DistributionPortal.Tests
{
    /// <summary>
    /// The portal (DistributionPortal.exe hosting 004's RalsaViaWebControl) and the update screen (004's example) as
    /// separate processes on their own display, with the real web UI and LFGet deployed (see PortalProcess).
    /// </summary>
    public class PortalTests : IDisposable
    {
        private const string PortalWindow = "Obnevio Installer";
        private readonly PortalProcess _portal = new PortalProcess();

        public void Dispose() => _portal.Dispose();

        private int StartPortal()
        {
            _portal.Start("DistributionPortal.exe");
            int port = _portal.WaitFor(() => _portal.WebUIPort(_portal.Host.Id));
            string uiLog = Path.Combine(_portal.Home, ".local", "share", "Obnevio", "TorriVex", "Logs", "TorriVex.log");
            _portal.WaitFor(() => File.Exists(uiLog) && File.ReadAllText(uiLog).Contains($"Connected to http://localhost:{port}."));
            return port;
        }

        [Fact]
        public void Portal_StartsTheWebUIWaitsForItsPageAndShowsIt()
        {
            StartPortal(); // its UILogger logged "Connected to" the web UI's page

            Assert.NotNull(_portal.Window(PortalWindow));
            Assert.Contains("Distribution Portal started", File.ReadAllText(Path.Combine(_portal.Home, ".local", "share", "Obnevio", "LFInstaller", "Logs", "DistributionPortal.log")));
        }

        [Fact]
        public async Task RestartPortalCommand_RestartsThePortal()
        {
            int port = StartPortal();
            using (var ws = new ClientWebSocket())
            {
                await ws.ConnectAsync(new Uri($"ws://localhost:{port}/ws"), CancellationToken.None);
                await ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes("{\"CommandType\":\"RalsaVia.WebUI.Services.RestartPortalCommand\"}")), WebSocketMessageType.Text, true, CancellationToken.None);
            }

            Assert.True(_portal.Host.WaitForExit(30000));
            int restarted = _portal.WaitFor(() => _portal.Processes().FirstOrDefault(p => p.CommandLine.Contains("DistributionPortal.exe")).Pid);
            Assert.NotEqual(_portal.Host.Id, restarted);
            Assert.NotEqual(0, _portal.WaitFor(() => _portal.WebUIPort(restarted)));
        }

        [Fact]
        public async Task Closing_WhileAnInstallationRuns_AsksFirst()
        {
            int port = StartPortal();
            var feed = Path.Combine(_portal.Root, "feed");
            Directory.CreateDirectory(feed);
            File.WriteAllText(Path.Combine(feed, "AdminHub 1.0.0.0.exe"), ""); // a product of the engine's release list, offered by the local feed
            using (var http = new HttpClient { BaseAddress = new Uri($"http://localhost:{port}/") })
            {
                var json = "application/json";
                (await http.PutAsync("api/application/settings", new StringContent("{\"Offline\":true,\"LicensingMode\":3,\"LocalReleaseFeed\":" + Newtonsoft.Json.JsonConvert.ToString(feed) + "}", Encoding.UTF8, json))).EnsureSuccessStatusCode();
                (await http.PostAsync("api/installationinstance", new StringContent("{\"Products\":[{\"ProductID\":\"AdminHub\",\"Action\":0}]}", Encoding.UTF8, json))).EnsureSuccessStatusCode();
            }
            string window = _portal.Window(PortalWindow);

            _portal.Close(window);
            string question = _portal.Window("Exit while installing");
            _portal.XDoTool($"key --window {question} Tab space"); // No
            Assert.False(_portal.Host.WaitForExit(3000));

            _portal.Close(window);
            _portal.XDoTool($"key --window {_portal.Window("Exit while installing")} space"); // Yes
            Assert.True(_portal.Host.WaitForExit(30000));
        }

        [Fact]
        public void UpdateScreen_Update_StartsLFGetOnTheNewPackageAndCloses()
        {
            File.WriteAllText(Path.Combine(_portal.Plugins, "RalsaVia 1.3.0.exe"), "");
            _portal.Start("UpdateScreen.exe", "1.2.0 1.3.0");

            _portal.XDoTool($"key --window {_portal.Window("RalsaVia update")} space"); // Update (it has the focus)

            Assert.True(_portal.Host.WaitForExit(30000));
            // LFGet (its output joins the screen's) took the installer's package and stopped at its signature (the test file is empty).
            _portal.WaitFor(() => _portal.Output.ToString().Contains("Invalid user signature"));
            Assert.Contains($"Log folder (default): {_portal.Home}/.local/share/Obnevio/LFGet/Logs", _portal.Output.ToString());
        }
    }
}
