using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RalsaVia.Abstraction;
using Xunit;
using static RalsaVia.Tests.EngineTests;

namespace RalsaVia.Tests
{
	// Products with their own setup program (packages of type LFSetup), through the engine as the programs join it.
	// The setup program is a small managed exe that records its arguments and ends with a given exit code.
	public class SetupLfTests : IDisposable
	{
		private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
		private readonly string root = Path.Combine(Path.GetTempPath(), "RalsaVia.Tests." + Guid.NewGuid().ToString("N"));
		private readonly string path = Environment.GetEnvironmentVariable("PATH");
		private readonly JObject product = CatalogueEntry("FormsSetup", "Releases_SetupLf");
		private string setupProductCode;

		public SetupLfTests()
		{
			Directory.CreateDirectory(root);
			Environment.SetEnvironmentVariable("MSI_PRODUCT_STORE", Path.Combine(root, "msi-products.json"));
			// Windows' Common Files (x86) folder, where installed setup programs stay; msiexec.exe (stand-in) on the PATH.
			Environment.SetEnvironmentVariable("CommonProgramFiles(x86)", root);
			Environment.SetEnvironmentVariable("PATH", Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
				"../../../../../stubs/WixToolset.Dtf.WindowsInstaller/msiexec/bin/Debug/net48")) + Path.PathSeparator + path);
			DependencyInjector.DisposeServices();
			RalsaViaHelper.RegisterDalsavelInstallerServices();
		}

		public void Dispose()
		{
			DependencyInjector.DisposeServices();
			Registry.LocalMachine.DeleteSubKeyTree(UninstallKey + (string)product["Notes"], false);
			if (setupProductCode != null)
			{
				Registry.LocalMachine.DeleteSubKeyTree(UninstallKey + setupProductCode, false);
			}
			string cached = Path.Combine(PathConstants.InstallMediaCache, "FormsSetup");
			if (Directory.Exists(cached))
			{
				Directory.Delete(cached, true);
			}
			foreach (string name in new[] { "MSI_PRODUCT_STORE", "CommonProgramFiles(x86)", "AUTHENTICODE_CATALOG" })
			{
				Environment.SetEnvironmentVariable(name, null);
			}
			Environment.SetEnvironmentVariable("PATH", path);
			Directory.Delete(root, true);
		}

		private string ArgumentsFile => Path.Combine(root, "setup-arguments.txt");

		// The setup program: appends its arguments (a line each) to the arguments file, ends with the exit code.
		private string MakeSetup(string exe, int exitCode)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(exe));
			return Compile("using System.IO; class Setup { static int Main(string[] args) { "
				+ $"File.AppendAllText(@\"{ArgumentsFile}\", string.Join(\"\\n\", args) + \"\\n\"); return {exitCode}; }} }}", exe);
		}

		// A signed LFSetup package of the product holding its setup program.
		private string MakeSetupPackage(string folder, string version)
		{
			string manifest = JsonConvert.SerializeObject(new
			{
				ID = "FormsSetup", Name = (string)product["ProductName"], Version = version, InstallerFile = "SetupLf.exe",
				PackageType = "LFSetup", PackageTypeVersion = 1,
				Preambles = new[] { new { PreambleType = "GetLicense" }, new { PreambleType = "GetCentralConfig" } },
			});
			string package = MakePackage(folder, "FormsSetup", version, new Dictionary<string, byte[]>
			{
				{ "package.manifest", Encoding.UTF8.GetBytes(manifest) },
				{ "SetupLf.exe", File.ReadAllBytes(MakeSetup(Path.Combine(root, "build", "SetupLf.exe"), 0)) },
			});
			Sign(root, package);
			return package;
		}

		// The product installed by its setup: the setup product in Windows Installer with its Uninstall entry, and the setup's own.
		private async Task<IApplicationItem> InstalledSetupProduct()
		{
			InstallProduct(product, "11.0.0.0");
			setupProductCode = (string)JArray.Parse(File.ReadAllText(Environment.GetEnvironmentVariable("MSI_PRODUCT_STORE")))[0]["ProductCode"];
			Registry.LocalMachine.CreateSubKey(UninstallKey + setupProductCode).Dispose();
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(UninstallKey + (string)product["Notes"]))
			{
				key.SetValue("DisplayName", (string)product["ProductName"]);
				key.SetValue("UninstallString", Path.Combine(root, "Obnevio", "LFForms", "SetupLf.exe") + " /odll /remove");
			}
			var applications = DependencyInjector.GetService<IApplicationsService>();
			await applications.LoadApplications(FallbackLoadApplications.AllLocal);
			return (await applications.GetApplications()).Single(a => a.ProductID == "FormsSetup");
		}

		private static InstanceCreationOptions Options(string temp, ApplicationConfig config)
		{
			return new InstanceCreationOptions(temp, null, new Dictionary<string, ApplicationConfig> { { "FormsSetup", config } }, true, temp);
		}

		[Fact]
		public async Task Install_RunsThePackagesSetupWithTheArgumentsBuiltFromTheConfiguration()
		{
			string package = MakeSetupPackage(root, "11.0.0.0");
			File.WriteAllText(Path.Combine(root, "forms.licx"), "licence");
			var config = new ApplicationConfig
			{
				LicensingMode = ConfigLicensingMode.File, LicensePath = Path.Combine(root, "forms.licx"), CentralConfig = "{}", Unattended = true,
				CustomInstallLocation = new CustomInstallLocation { INSTALLDIR = Path.Combine(root, "Forms") },
			};

			var item = await DependencyInjector.GetService<IApplicationsService>().CreateItemForLocalPackage(package);
			var instance = await RunInstance(InstallationAction.Install, item, Options(Path.Combine(root, "temp"), config));

			var done = instance.Items.Single();
			Assert.True(instance.IsComplete, done.Status + " " + done.FailureReason);
			Assert.Equal(InstallationInstanceItemStatus.Actioned, done.Status);
			string[] arguments = File.ReadAllLines(ArgumentsFile);
			string packageFolder = Path.GetDirectoryName(arguments[0].Substring("LICENSEPATH=".Length));
			Assert.Equal("licence", File.ReadAllText(Path.Combine(packageFolder, "lf.licx")));
			Assert.Equal("{}", File.ReadAllText(Path.Combine(packageFolder, "config.json")));
			Assert.Equal(new[] { "LICENSEPATH=" + Path.Combine(packageFolder, "lf.licx"), "CENTRALCONFIG=" + Path.Combine(packageFolder, "config.json"),
				"-log", DependencyInjector.GetService<ILoggerService>().GetInstallLogsFolderPath(item, InstallationAction.Install),
				"-lang", System.Globalization.CultureInfo.CurrentUICulture.Name, "INSTALLDIR=" + Path.Combine(root, "Forms"),
				"-noui", "-silent", "-iacceptlicenseagreement" }.Where(a => a != ""), arguments);
		}

		[Fact]
		public async Task Uninstall_RunsTheInstalledSetupToRemoveThenRemovesTheSetupProduct()
		{
			var item = await InstalledSetupProduct();
			MakeSetup(Path.Combine(root, "Obnevio", "LFForms", "SetupLf.exe"), 0);

			var instance = await RunInstance(InstallationAction.Uninstall, item, Options(root, new ApplicationConfig { Unattended = true }));
			// msiexec /x of the setup product follows the setup's completion.
			for (int i = 0; i < 100 && JArray.Parse(File.ReadAllText(Environment.GetEnvironmentVariable("MSI_PRODUCT_STORE"))).Count > 0; i++)
			{
				await Task.Delay(100);
			}

			var done = instance.Items.Single();
			Assert.Equal(InstallationInstanceItemStatus.Actioned, done.Status);
			Assert.Equal(new[] { "/remove", "/arp", "-silent" }, File.ReadAllLines(ArgumentsFile));
			Assert.Empty(JArray.Parse(File.ReadAllText(Environment.GetEnvironmentVariable("MSI_PRODUCT_STORE"))));
		}

		[Fact]
		public async Task Repair_OfASetupProductUnattended_IsRefused()
		{
			var item = await InstalledSetupProduct();
			string cache = Path.Combine(PathConstants.InstallMediaCache, "FormsSetup");
			Directory.CreateDirectory(cache);
			File.Move(MakeSetupPackage(root, "11.0.0.0"), Path.Combine(cache, "11.0.0.0.exe"));

			var instance = await RunInstance(InstallationAction.Repair, item, Options(Path.Combine(root, "temp"), new ApplicationConfig { Unattended = true }));

			var done = instance.Items.Single();
			Assert.Equal(InstallationInstanceItemStatus.Failed, done.Status);
			Assert.Equal(string.Format(Errors.Unattended_Repair_Setup_NotSupported, item.ApplicationName), done.FailureReason);
			Assert.False(File.Exists(ArgumentsFile));
		}
	}
}
