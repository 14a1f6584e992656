using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Obnevio.LicenseManager.LMO;
using RalsaVia.Abstraction;
using RalsaVia.Exceptions;
using Xunit;

namespace RalsaVia.Tests
{
	// LFDS licensing against the licence-server stand-in (started on a free loopback port; it refuses every licence), through the
	// LFDSService the engine registers, configured by LM_LicenseServer/LM_LicenseDatabase/LM_UseSsl under Software\Obnevio\DistributionPortal (HKCU, removed afterwards).
	public class LfdsTests : IDisposable
	{
		private const string SettingsKey = @"Software\Obnevio\DistributionPortal";
		private static readonly string[] Settings = { "LM_LicenseServer", "LM_LicenseDatabase", "LM_UseSsl" };
		private static readonly Guid RepositoryLimit = Guid.NewGuid();
		private readonly string root = Path.Combine(Path.GetTempPath(), "RalsaVia.Tests." + Guid.NewGuid().ToString("N"));
		private readonly Process lfds;
		private readonly string server;
		private readonly List<string> requests = new List<string>();

		public LfdsTests()
		{
			Directory.CreateDirectory(root);
			Environment.SetEnvironmentVariable("MSI_PRODUCT_STORE", Path.Combine(root, "msi-products.json"));
			File.WriteAllText(Path.Combine(root, "config.json"), JsonConvert.SerializeObject(new
			{
				Realms = new { realm1 = new { MasterLicense = new { Company = "Acme", ApplicationLimits = new Dictionary<Guid, object>
				{
					{ RepositoryLimit, new { ProductID = 74, Name = "Repository Server", Version = "12.0", Serial = "SN-74" } },
				} } } },
				WindowsUsers = new[] { "*" },
				MetricsFile = Path.Combine(root, "metrics.jsonl"),
			}));

			string exe = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/LicenseManagerServer/bin/Debug/net48/LicenseManagerServer.exe"));
			lfds = new Process { StartInfo = new ProcessStartInfo("mono", $"\"{exe}\" 0 \"{Path.Combine(root, "config.json")}\"") { UseShellExecute = false, RedirectStandardOutput = true } };
			var listening = new TaskCompletionSource<string>();
			lfds.OutputDataReceived += (s, e) => { if (e.Data != null) { lock (requests) requests.Add(e.Data); listening.TrySetResult(e.Data); } };
			lfds.Start();
			lfds.BeginOutputReadLine();
			Assert.True(listening.Task.Wait(30000), "the stand-in did not start");
			server = new Uri(listening.Task.Result.Split(' ').Last()).Authority;

			using (RegistryKey key = Registry.CurrentUser.CreateSubKey(SettingsKey))
			{
				key.SetValue("LM_LicenseServer", server);
				key.SetValue("LM_LicenseDatabase", "realm1");
				key.SetValue("LM_UseSsl", "0");
			}

			DependencyInjector.DisposeServices();
			RalsaViaHelper.RegisterDalsavelInstallerServices();
		}

		public void Dispose()
		{
			DependencyInjector.DisposeServices();
			using (RegistryKey key = Registry.CurrentUser.OpenSubKey(SettingsKey, true))
			{
				foreach (string name in Settings)
				{
					key?.DeleteValue(name, false);
				}
			}
			lfds.Kill();
			Environment.SetEnvironmentVariable("MSI_PRODUCT_STORE", null);
			Directory.Delete(root, true);
		}

		private static async Task<ILFDSService> Connected()
		{
			var lfdsService = DependencyInjector.GetService<ILFDSService>();
			Assert.True(await lfdsService.IsConnected());
			return lfdsService;
		}

		[Fact]
		public async Task TestLocation_AcceptsTheServerAndRealm_AndTellsAWrongRealmOrAnUnreachableServer()
		{
			var lfdsService = DependencyInjector.GetService<ILFDSService>();

			Assert.True((await lfdsService.TestLocation(server, "realm1", false)).Successful);

			var wrongRealm = await lfdsService.TestLocation(server, "nosuchrealm", false);
			Assert.False(wrongRealm.Successful);
			Assert.Contains("nosuchrealm", wrongRealm.Message);

			string closed = "127.0.0.1:" + RalsaViaHelper.GetRandomAvailablePort();
			var unreachable = await lfdsService.TestLocation(closed, "realm1", false);
			Assert.False(unreachable.Successful);
			Assert.Contains(closed, unreachable.Message);
		}

		[Fact]
		public async Task LicenseTypesOfTheProductVersion_AndItsLicensesOnThisHost_RegisterThisHost()
		{
			var lfdsService = await Connected();

			var type = (await lfdsService.GetLicenseTypes(ApplicationItemIds.RepositoryServer, new Version(12, 0, 1, 5))).Single();
			Assert.Equal(RepositoryLimit, type.ApplicationLimitId);
			Assert.Empty(await lfdsService.GetLicenseTypes(ApplicationItemIds.RepositoryServer, new Version(11, 0)));
			Assert.Empty(await lfdsService.GetLicenses(RepositoryLimit));

			// The stand-in now knows this machine by its name and hardware fingerprints.
			var database = Server.Connect(server, false).GetDatabaseByRealmName("realm1");
			database.LoginWindows();
			var host = database.GetAllHosts().Single();
			Assert.Equal(Dns.GetHostEntry("").HostName, host.Name);
			Assert.False(string.IsNullOrEmpty(host.Fingerprint2));
		}

		[Fact]
		public async Task RegisterLicense_IsRefusedAsAnLfdsError()
		{
			var lfdsService = await Connected();

			var refused = await Assert.ThrowsAsync<LFDSException>(() => lfdsService.RegisterLicense(RepositoryLimit));
			Assert.Contains("Registration of an application instance", refused.Message);
		}

		[Fact]
		public async Task RenewPrimaryLicense_IsRefused()
		{
			Assert.False(await (await Connected()).RenewPrimaryLicense());
			Assert.Contains(requests, r => r.StartsWith("POST /lflicmgr/license/reactivatemasterlicense") && r.EndsWith("-> 403"));
		}

		[Fact]
		public async Task TrackInstalledProductData_RecordsTheInstallWithTheSerialAndUser()
		{
			string package = Path.Combine(root, ApplicationItemIds.RepositoryServer + " 12.0.1.5.exe");
			File.WriteAllBytes(package, new byte[] { 0x4D, 0x5A });
			var item = await DependencyInjector.GetService<IApplicationsService>().CreateItemForLocalPackage(package);

			(await Connected()).TrackInstalledProductData(item, 74, "SN-74");

			var record = JObject.Parse(File.ReadAllLines(Path.Combine(root, "metrics.jsonl")).Single());
			Assert.Equal("SN-74;" + System.Security.Principal.WindowsIdentity.GetCurrent().Name, (string)record["InstallerNo"]);
			Assert.Equal("74", (string)record["CurrentlyInstalledProductId"]);
			Assert.Equal(item.ApplicationName, (string)record["CurrentlyInstalledProductName"]);
			Assert.Equal("12.0.1.5", (string)record["CurrentlyInstalledProductVersion"]);
		}

		[Fact]
		public async Task InstallInLfdsMode_SignsInAndGoesOnUnlicensed_WhenNoLicenseIsIssued()
		{
			string installDir = Path.Combine(root, "installed");
			string package = EngineTests.MakeLicensedPackage(root, installDir);
			var item = await DependencyInjector.GetService<IApplicationsService>().CreateItemForLocalPackage(package);
			var config = new ApplicationConfig { LicensingMode = ConfigLicensingMode.LFDS, LicenseServer = server, LicenseDatabase = "realm1", UseSSL = false };

			var instance = await EngineTests.RunInstance(InstallationAction.Install, item,
				new InstanceCreationOptions(root, null, new Dictionary<string, ApplicationConfig> { { ApplicationItemIds.RepositoryServer, config } }, true, Path.Combine(root, "temp")));
			Environment.SetEnvironmentVariable("AUTHENTICODE_CATALOG", null);

			var done = instance.Items.Single();
			Assert.True(instance.IsComplete, done.Status + " " + done.FailureReason);
			Assert.Equal(InstallationInstanceItemStatus.Actioned, done.Status);
			Assert.True(File.Exists(Path.Combine(installDir, "readme.txt")));
			Assert.Contains(done.AdditionalNotes, n => n.Type == AdditionalNoteType.Warning && n.Note == "Licensing is Needed");
			Assert.Contains(requests, r => r.StartsWith("GET /lflicmgr/license/getmasterlicense") && r.EndsWith("-> 200"));
			// Unlicensed: no usage record.
			Assert.False(File.Exists(Path.Combine(root, "metrics.jsonl")));
			Directory.Delete(Path.Combine(PathConstants.InstallMediaCache, ApplicationItemIds.RepositoryServer), true);
		}
	}
}
