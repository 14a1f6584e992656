/*
 * Integration tests of the engine's LFDS service against a local licence server process. The
 * constructor writes the server's realm configuration, starts it on port 0 and waits for its first
 * output line, whose last word is the listening URL. Every further output line is kept as a
 * request log. The constructor then stores the server address and realm in the current user's
 * registry settings and re-registers the engine services so they read them. Dispose removes those
 * values, stops the process and deletes the temp folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RalsaVia.Abstraction;
using Xunit;

namespace RalsaVia.Tests
{
	// LFDS licensing against the licence-server stand-in (started on a free loopback port; it refuses every licence), through the
	// LFDSService the engine registers, configured by LM_LicenseServer/LM_LicenseDatabase/LM_UseSsl under Software\Obnevio\DistributionPortal (HKCU, removed afterwards).
	public class LfdsTests : IDisposable
	{
		private const string SettingsKey = @"Software\Obnevio\DistributionPortal";
		/// <summary>
		/// These are the registry values the constructor writes; Dispose deletes each of them.
		/// </summary>
		private static readonly string[] Settings = { "LM_LicenseServer", "LM_LicenseDatabase", "LM_UseSsl" };
		/// <summary>
		/// Random key for the only application limit in the configured master licence.
		/// </summary>
		private static readonly Guid RepositoryLimit = Guid.NewGuid();
		private readonly string root = Path.Combine(Path.GetTempPath(), "RalsaVia.Tests." + Guid.NewGuid().ToString("N"));
		private readonly Process lfds;
		private readonly string server;
		private readonly List<string> requests = new List<string>();

		public LfdsTests()
		{
			Directory.CreateDirectory(root);
			Environment.SetEnvironmentVariable("MSI_PRODUCT_STORE", Path.Combine(root, "msi-products.json"));
			// There is one realm, realm1, whose master licence holds a single application limit
			// for product 74 with serial SN-74. The metrics file named here is where the tracking
			// test reads its record.
			File.WriteAllText(Path.Combine(root, "config.json"), JsonConvert.SerializeObject(new
			{
				Realms = new { realm1 = new { MasterLicense = new { Company = "Acme", ApplicationLimits = new Dictionary<Guid, object>
				{
					{ RepositoryLimit, new { ProductID = 74, Name = "Repository Server", Version = "12.0", Serial = "SN-74" } },
				} } } },
				WindowsUsers = new[] { "*" },
				MetricsFile = Path.Combine(root, "metrics.jsonl"),
			}));

			// The server exe is resolved relative to the test binaries folder, five levels up.
			string exe = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/LicenseManagerServer/bin/Debug/net48/LicenseManagerServer.exe"));
			// Port argument 0 lets the server choose a free port, and standard output is
			// redirected so that port can be read back.
			lfds = new Process { StartInfo = new ProcessStartInfo("mono", $"\"{exe}\" 0 \"{Path.Combine(root, "config.json")}\"") { UseShellExecute = false, RedirectStandardOutput = true } };
			var listening = new TaskCompletionSource<string>();
			// Every output line is logged under a lock because the handler runs on another thread.
			// Only the first line completes the task; later TrySetResult calls do nothing.
			lfds.OutputDataReceived += (s, e) => { if (e.Data != null) { lock (requests) requests.Add(e.Data); listening.TrySetResult(e.Data); } };
			lfds.Start();
			lfds.BeginOutputReadLine();
			Assert.True(listening.Task.Wait(30000), "the stand-in did not start");
			server = new Uri(listening.Task.Result.Split(' ').Last()).Authority;

			using (RegistryKey key = Registry.CurrentUser.CreateSubKey(SettingsKey))
			{
				key.SetValue("LM_LicenseServer", server);
				key.SetValue("LM_LicenseDatabase", "realm1");
				// LM_UseSsl is stored as the string "0".
				key.SetValue("LM_UseSsl", "0");
			}

			// Services are re-registered after the registry is written, so the LFDS service picks
			// up these settings.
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
					// DeleteValue with false ignores values already gone, and the null check
					// covers a missing key.
					key?.DeleteValue(name, false);
				}
			}
			// Stops the server before its folder is deleted.
			lfds.Kill();
			Environment.SetEnvironmentVariable("MSI_PRODUCT_STORE", null);
			Directory.Delete(root, true);
		}

		private static async Task<ILFDSService> Connected()
		{
			var lfdsService = DependencyInjector.GetService<ILFDSService>();
			// Each test first requires a working connection, so configuration problems fail here
			// rather than in the call under test.
			Assert.True(await lfdsService.IsConnected());
			return lfdsService;
		}

		[Fact]
		public async Task RenewPrimaryLicense_IsRefused()
		{
			Assert.False(await (await Connected()).RenewPrimaryLicense());
			// The request log must show the reactivation POST, with its line ending in "-> 403".
			Assert.Contains(requests, r => r.StartsWith("POST /lflicmgr/license/reactivatemasterlicense") && r.EndsWith("-> 403"));
		}

		[Fact]
		public async Task TrackInstalledProductData_RecordsTheInstallWithTheSerialAndUser()
		{
			string package = Path.Combine(root, ApplicationItemIds.RepositoryServer + " 12.0.1.5.exe");
			File.WriteAllBytes(package, new byte[] { 0x4D, 0x5A });
			// The item is built from the package file name, giving version 12.0.1.5.
			var item = await DependencyInjector.GetService<IApplicationsService>().CreateItemForLocalPackage(package);

			(await Connected()).TrackInstalledProductData(item, 74, "SN-74");

			// Single requires exactly one record in the metrics file.
			var record = JObject.Parse(File.ReadAllLines(Path.Combine(root, "metrics.jsonl")).Single());
			// InstallerNo joins the serial and the current Windows account name with a semicolon.
			Assert.Equal("SN-74;" + System.Security.Principal.WindowsIdentity.GetCurrent().Name, (string)record["InstallerNo"]);
			Assert.Equal("74", (string)record["CurrentlyInstalledProductId"]);
			Assert.Equal(item.ApplicationName, (string)record["CurrentlyInstalledProductName"]);
			Assert.Equal("12.0.1.5", (string)record["CurrentlyInstalledProductVersion"]);
		}
	}
}
