using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace RalsaVia.WebUI.Tests
{
    /// <summary>
    /// The web UI's LFDS routes against the licence-server stand-in (stubs/LicenseManagerServer: it refuses every licence and
    /// registration). The web UI starts in LFDS mode, offline, with the stand-in as its server: LM_* values in its (per-HOME)
    /// registry, LM_UseSsl 0 since the stand-in speaks plain HTTP.
    /// </summary>
    public class LfdsRouteTests : IDisposable
    {
        private static readonly Guid RepositoryLimit = Guid.NewGuid();
        private readonly string _root = Path.Combine(Path.GetTempPath(), "webui-lfds-tests", Guid.NewGuid().ToString("N"));
        private readonly Process _lfds;
        private readonly StringBuilder _lfdsLog = new StringBuilder();
        private readonly string _server;
        private readonly WebUIProcess _web;

        public LfdsRouteTests()
        {
            Directory.CreateDirectory(Path.Combine(_root, "feed"));
            var config = Path.Combine(_root, "lfds.json");
            File.WriteAllText(config, JsonConvert.SerializeObject(new
            {
                Realms = new { realm1 = new { MasterLicense = new { Company = "Acme", ApplicationLimits = new Dictionary<Guid, object>
                {
                    { RepositoryLimit, new { ProductID = 74, Name = "Repository Server", Version = "12.0", Serial = "SN-74" } },
                } } } },
                WindowsUsers = new[] { "*" },
            }));
            var exe = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/LicenseManagerServer/bin/Debug/net48/LicenseManagerServer.exe"));
            _lfds = new Process { StartInfo = new ProcessStartInfo("mono", $"\"{exe}\" 0 \"{config}\"") { UseShellExecute = false, RedirectStandardOutput = true } };
            var listening = new TaskCompletionSource<string>();
            _lfds.OutputDataReceived += (s, e) => { lock (_lfdsLog) _lfdsLog.AppendLine(e.Data); listening.TrySetResult(e.Data); };
            _lfds.Start();
            _lfds.BeginOutputReadLine();
            if (!listening.Task.Wait(30000))
            {
                _lfds.Kill();
                throw new InvalidOperationException("The licence-server stand-in did not start.");
            }
            _server = new Uri(listening.Task.Result.Split(' ').Last()).Authority;

            try
            {
                _web = new WebUIProcess(prepare: web => WriteSettings(web, new Dictionary<string, string>
                {
                    ["LM_UseLFDS"] = "1", ["LM_LicenseServer"] = _server, ["LM_LicenseDatabase"] = "realm1", ["LM_UseSsl"] = "0",
                    ["offline"] = "1", ["localReleaseFeed"] = Path.Combine(_root, "feed"),
                }));
            }
            catch (Exception)
            {
                _lfds.Kill();
                throw;
            }
        }

        public void Dispose()
        {
            _web.Dispose();
            _lfds.Kill();
            try { Directory.Delete(_root, true); } catch (Exception) { }
        }

        /// <summary>String values under HKCU\Software\Obnevio\DistributionPortal in the web UI's (Mono, file-backed) registry.</summary>
        private static void WriteSettings(WebUIProcess web, Dictionary<string, string> values)
        {
            var key = Path.Combine(web.Root, "home", ".mono", "registry", "CurrentUser", "software", "obnevio", "distributionportal");
            Directory.CreateDirectory(key);
            File.WriteAllText(Path.Combine(key, "values.xml"), "<values>\n" + string.Concat(values.Select(v =>
                $"<value name=\"{SecurityElement.Escape(v.Key)}\"\ntype=\"string\">{SecurityElement.Escape(v.Value)}</value>\n")) + "</values>\n");
        }

        private async Task<(HttpStatusCode Status, JToken Body)> SendAsync(HttpMethod method, string route, object body)
        {
            var request = new HttpRequestMessage(method, route) { Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json") };
            var response = await _web.Http.SendAsync(request);
            var text = await response.Content.ReadAsStringAsync();
            return (response.StatusCode, string.IsNullOrEmpty(text) ? null : JToken.Parse(text));
        }

        [Fact]
        public async Task LfdsTest_AcceptsTheServer_AndTellsAWrongRealmOrAnUnreachableServer()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var closed = "127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            var (status, good) = await SendAsync(HttpMethod.Put, "api/application/lfds/test", new { Server = _server, Database = "realm1" });
            var (_, wrongRealm) = await SendAsync(HttpMethod.Put, "api/application/lfds/test", new { Server = _server, Database = "nosuchrealm" });
            var (_, unreachable) = await SendAsync(HttpMethod.Put, "api/application/lfds/test", new { Server = closed, Database = "realm1" });

            Assert.Equal(HttpStatusCode.OK, status);
            Assert.True((bool)good["IsSuccessful"], (string)good["ErrorMessage"]);
            Assert.False((bool)wrongRealm["IsSuccessful"]);
            Assert.Contains("nosuchrealm", (string)wrongRealm["ErrorMessage"]);
            Assert.False((bool)unreachable["IsSuccessful"]);
            Assert.Contains(closed, (string)unreachable["ErrorMessage"]);
        }

        [Fact]
        public async Task SavingSettings_KeepsTheConfiguredSsl_SoTheLfdsTestStillSucceeds()
        {
            var (saved, settings) = await SendAsync(HttpMethod.Put, "api/application/settings",
                new { Offline = true, LicensingMode = 1, LFDSServer = _server, LFDSDatabase = "realm1", LocalReleaseFeed = Path.Combine(_root, "feed") });
            var (_, test) = await SendAsync(HttpMethod.Put, "api/application/lfds/test", new { Server = _server, Database = "realm1" });

            Assert.Equal(HttpStatusCode.OK, saved);
            Assert.False((bool)settings["UseSSL"]);
            Assert.True((bool)test["IsSuccessful"], (string)test["ErrorMessage"]);
        }

        [Fact]
        public async Task ApplicationConfig_InLfdsMode_ListsTheLicenseTypesAndThisHostsInstances()
        {
            var (status, body) = await SendAsync(HttpMethod.Post, "api/application/config",
                new { Products = new[] { new { ProductID = "RepositoryServer", Version = "12.0.0.0" } } });

            Assert.True(status == HttpStatusCode.OK, body?.ToString());
            Assert.Equal(1, (int)body["LicensingMode"]); // UseLFDS
            Assert.Null((string)body["LFDSConfig"]["ErrorMessage"]);
            var product = body["Products"].Single();
            Assert.Null((string)product["ErrorMessage"]);
            var type = product["AvailableApplications"].Single();
            Assert.Equal(RepositoryLimit, (Guid)type["ApplicationLimitId"]);
            Assert.Equal("Repository Server", (string)type["ApplicationName"]);
            // The stand-in holds no registration (it refuses them), so this host has no instance; looking for them registered the host.
            Assert.Empty(type["ApplicationInstances"]);
            Assert.Contains("POST /lflicmgr/host/register", _lfdsLog.ToString());
        }

        [Fact]
        public async Task LfdsRegister_IsRefusedByTheServer_AndAnsweredAsAnLfdsError()
        {
            var (status, body) = await SendAsync(HttpMethod.Post, "api/application/lfds/register",
                new { LFDSServer = _server, LFDSDatabase = "realm1", ApplicationLimitId = RepositoryLimit });

            Assert.Equal(HttpStatusCode.InternalServerError, status);
            Assert.Contains("Registration of an application instance", body.ToString());
            Assert.Contains("POST /lflicmgr/application/register", _lfdsLog.ToString());
        }
    }
}
