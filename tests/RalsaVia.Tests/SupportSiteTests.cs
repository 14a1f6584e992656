using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Win32;
using Newtonsoft.Json;
using RalsaVia.Abstraction;
using Xunit;

namespace RalsaVia.Tests
{
	// The online catalogue: installation code, Support Site and release feed served by the stand-in on loopback,
	// pointed at by the settings under Software\Obnevio\DistributionPortal (HKCU, removed afterwards).
	public class SupportSiteTests : IDisposable
	{
		private const string SettingsKey = @"Software\Obnevio\DistributionPortal";
		private static readonly string[] Settings = { "userkey", "offline", "supportSiteApiUrl", "releaseFeedUrl" };
		private readonly string root = Path.Combine(Path.GetTempPath(), "RalsaVia.Tests." + Guid.NewGuid().ToString("N"));
		private readonly Process supportSite;

		public SupportSiteTests()
		{
			Directory.CreateDirectory(Path.Combine(root, "packages"));
			Environment.SetEnvironmentVariable("MSI_PRODUCT_STORE", Path.Combine(root, "msi-products.json"));
			File.WriteAllBytes(Path.Combine(root, "packages", ApplicationItemIds.RepositoryServer + " 12.0.0.0.exe"), new byte[] { 0x4D, 0x5A });
			File.WriteAllText(Path.Combine(root, "config.json"), JsonConvert.SerializeObject(new
			{
				ApiKeys = new { CODE1 = new { RepositoryServer = new { } } },
			}));

			string exe = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/SupportSite/bin/Debug/net48/SupportSite.exe"));
			supportSite = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" 0 \"{Path.Combine(root, "config.json")}\" \"{Path.Combine(root, "packages")}\"")
			{
				UseShellExecute = false,
				RedirectStandardOutput = true,
			});
			string url = supportSite.StandardOutput.ReadLine().Split(' ').Last();

			using (RegistryKey key = Registry.CurrentUser.CreateSubKey(SettingsKey))
			{
				key.SetValue("userkey", "CODE1");
				key.SetValue("offline", "0");
				key.SetValue("supportSiteApiUrl", url + "api/");
				key.SetValue("releaseFeedUrl", url + "releasefeed.json");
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
			supportSite.Kill();
			Environment.SetEnvironmentVariable("MSI_PRODUCT_STORE", null);
			Directory.Delete(root, true);
		}

		[Fact]
		public async Task Catalogue_ListsTheEligibleReleasedPackageWithItsChecksum()
		{
			var applications = DependencyInjector.GetService<IApplicationsService>();
			await applications.LoadApplications(FallbackLoadApplications.None);

			var item = (await applications.GetApplications()).Single();
			Assert.Equal(ApplicationItemIds.RepositoryServer, item.ProductID);
			Assert.Equal(new Version(12, 0, 0, 0), item.AvailableVersion);
			Assert.Null(item.InstalledVersion);
			Assert.Equal(64, item.Checksum.Length);
		}
	}
}
