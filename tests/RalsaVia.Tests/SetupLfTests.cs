/*
 * Drives the installation engine end to end with a generated setup program packed as an LFSetup
 * product, and checks install, uninstall, cancel, failure and a refused unattended repair. Each
 * test object gets its own temporary root. The constructor points the MSI product store, Common
 * Files (x86) and PATH at that root and re-registers the services, and Dispose undoes the registry
 * entries, cached media, environment variables and the folder. MakeSetup compiles the setup exe,
 * MakeSetupPackage packs it with a manifest and a JSON ".msi" into a signed package, and
 * InstalledSetupProduct installs that package through the engine. Tests then read the setup's
 * argument log and the product store.
 */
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
	// The setup program is a small managed exe that acts as a product's SetupLf: installing, it keeps itself in Common Files (x86)
	// (Obnevio\LFForms\SetupLf.exe), installs the product's ".msi" (the setup product) through msiexec and adds its own Uninstall
	// entry; "/remove" takes that entry away. It records its arguments and ends with a given exit code.
	public class SetupLfTests : IDisposable
	{
		private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
		/// <summary>
		/// A fresh GUID-named folder per test object, so tests never share an argument log, product
		/// store or install folder.
		/// </summary>
		private readonly string root = Path.Combine(Path.GetTempPath(), "RalsaVia.Tests." + Guid.NewGuid().ToString("N"));
		/// <summary>
		/// Field initializers run before the constructor body, so this holds the PATH from before
		/// the msiexec folder is prepended, and Dispose restores it.
		/// </summary>
		private readonly string path = Environment.GetEnvironmentVariable("PATH");
		/// <summary>
		/// CatalogueEntry comes from EngineTests; its Notes value names the setup's own Uninstall
		/// key, and ProductName and UpgradeCode feed the manifest and the ".msi".
		/// </summary>
		private readonly JObject product = CatalogueEntry("FormsSetup", "Releases_SetupLf");

		public SetupLfTests()
		{
			Directory.CreateDirectory(root);
			// The JSON array of installed products is written to this file and read back by
			// InstalledProducts.
			Environment.SetEnvironmentVariable("MSI_PRODUCT_STORE", Path.Combine(root, "msi-products.json"));
			// Windows' Common Files (x86) folder, where installed setup programs stay; msiexec.exe (stand-in) on the PATH.
			Environment.SetEnvironmentVariable("CommonProgramFiles(x86)", root);
			// The msiexec build folder, five levels up from the test output folder, goes first on
			// PATH, so the setup's "msiexec.exe" resolves there.
			Environment.SetEnvironmentVariable("PATH", Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
				"../../../../../stubs/WixToolset.Dtf.WindowsInstaller/msiexec/bin/Debug/net48")) + Path.PathSeparator + path);
			// Services are disposed before registering, so each test starts with fresh engine
			// services rather than ones left over from an earlier test.
			DependencyInjector.DisposeServices();
			RalsaViaHelper.RegisterDalsavelInstallerServices();
		}

		public void Dispose()
		{
			DependencyInjector.DisposeServices();
			// Passing false means a missing key is ignored; the key stays behind when a test's
			// uninstall never ran "/remove" successfully.
			Registry.LocalMachine.DeleteSubKeyTree(UninstallKey + (string)product["Notes"], false);
			foreach (JToken installed in InstalledProducts())
			{
				// Each product still in the store leaves an Uninstall key named by its
				// ProductCode.
				Registry.LocalMachine.DeleteSubKeyTree(UninstallKey + (string)installed["ProductCode"], false);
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
			// The root goes last, because the product store read just above lives inside it.
			Directory.Delete(root, true);
		}

		/// <summary>
		/// The setup appends each run's arguments, one per line, so tests delete this file before a
		/// second action to read only that action's arguments.
		/// </summary>
		private string ArgumentsFile => Path.Combine(root, "setup-arguments.txt");

		// The Windows Installer stand-in's products.
		private static JArray InstalledProducts()
		{
			string store = Environment.GetEnvironmentVariable("MSI_PRODUCT_STORE");
			// A missing store means nothing was installed, so the result is an empty array.
			return File.Exists(store) ? JArray.Parse(File.ReadAllText(store)) : new JArray();
		}

		private string MakeSetup(string exe, int exitCode)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(exe));
			// With $$ only double braces interpolate, baking in the log path, Uninstall key,
			// product name and exit code. The exit code is fixed at compile time, so install and
			// "/remove" both end with it. Installing copies itself into Common Files (x86), runs
			// msiexec /i quietly on the ".msi" beside it and waits, then writes the Uninstall
			// entry.
			return Compile($$"""
				using System; using System.Diagnostics; using System.IO; using Microsoft.Win32;
				class Setup
				{
					static int Main(string[] args)
					{
						File.AppendAllText(@"{{ArgumentsFile}}", string.Join("\n", args) + "\n");
						string entry = @"{{UninstallKey + (string)product["Notes"]}}";
						if (Array.IndexOf(args, "/remove") >= 0)
						{
							Registry.LocalMachine.DeleteSubKeyTree(entry, false);
							return {{exitCode}};
						}
						string self = typeof(Setup).Assembly.Location;
						string commonFiles = Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFilesX86);
						string kept = Path.Combine(commonFiles != "" ? commonFiles : Environment.GetEnvironmentVariable("CommonProgramFiles(x86)"), "Obnevio", "LFForms", "SetupLf.exe");
						Directory.CreateDirectory(Path.GetDirectoryName(kept));
						File.Copy(self, kept, true);
						Process.Start(new ProcessStartInfo("msiexec.exe", "/i \"" + Path.Combine(Path.GetDirectoryName(self), "FormsSetup.msi") + "\" /qn") { UseShellExecute = false }).WaitForExit();
						using (RegistryKey key = Registry.LocalMachine.CreateSubKey(entry))
						{
							key.SetValue("DisplayName", @"{{product["ProductName"]}}");
							key.SetValue("UninstallString", kept + " /odll /remove");
						}
						return {{exitCode}};
					}
				}
				""", exe);
		}

		// A signed LFSetup package of the product holding its setup program and the setup product's ".msi".
		private string MakeSetupPackage(string folder, string version, int exitCode = 0)
		{
			// InstallerFile names the exe the engine runs. The install test expects a licence and
			// a central config, matching the two preambles.
			string manifest = JsonConvert.SerializeObject(new
			{
				ID = "FormsSetup", Name = (string)product["ProductName"], Version = version, InstallerFile = "SetupLf.exe",
				PackageType = "LFSetup", PackageTypeVersion = 1,
				Preambles = new[] { new { PreambleType = "GetLicense" }, new { PreambleType = "GetCentralConfig" } },
			});
			// Each call gives the ".msi" a new ProductCode, while the UpgradeCode stays the
			// catalogue's, so every package built is a distinct product of the same family.
			string msi = JsonConvert.SerializeObject(new
			{
				Property = new Dictionary<string, string> { { "ProductCode", "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}" }, { "UpgradeCode", (string)product["UpgradeCode"] },
					{ "ProductName", (string)product["ProductName"] }, { "ProductVersion", version }, { "ALLUSERS", "1" }, { "INSTALLDIR", Path.Combine(root, "Forms") } },
				Feature = new Dictionary<string, int> { { "Server", 1 } },
				File = new Dictionary<string, string> { { "readme.txt", "Forms" } },
			});
			// The setup is compiled into root\build, and its bytes are stored in the package
			// beside the manifest and the ".msi".
			string package = MakePackage(folder, "FormsSetup", version, new Dictionary<string, byte[]>
			{
				{ "package.manifest", Encoding.UTF8.GetBytes(manifest) },
				{ "SetupLf.exe", File.ReadAllBytes(MakeSetup(Path.Combine(root, "build", "SetupLf.exe"), exitCode)) },
				{ "FormsSetup.msi", Encoding.UTF8.GetBytes(msi) },
			});
			Sign(root, package);
			return package;
		}

		// The product installed by its setup through the engine: the install's item, then the item of the installed product.
		private async Task<(InstallationInstanceItem Install, IApplicationItem Item)> InstalledSetupProduct(int exitCode = 0)
		{
			var applications = DependencyInjector.GetService<IApplicationsService>();
			var package = await applications.CreateItemForLocalPackage(MakeSetupPackage(root, "11.0.0.0", exitCode));
			var install = await RunInstance(InstallationAction.Install, package, Options(Path.Combine(root, "temp"), new ApplicationConfig { Unattended = true }));
			// Reloading is needed so the just-installed product appears, and Single throws unless
			// exactly one FormsSetup application is found.
			await applications.LoadApplications(FallbackLoadApplications.AllLocal);
			return (install.Items.Single(), (await applications.GetApplications()).Single(a => a.ProductID == "FormsSetup"));
		}

		private static InstanceCreationOptions Options(string temp, ApplicationConfig config)
		{
			// Configuration is keyed by the package ID "FormsSetup"; the same temp folder fills
			// both path arguments.
			return new InstanceCreationOptions(temp, null, new Dictionary<string, ApplicationConfig> { { "FormsSetup", config } }, true, temp);
		}

		[Fact]
		public async Task Install_RunsThePackagesSetupWithTheArgumentsBuiltFromTheConfiguration()
		{
			string package = MakeSetupPackage(root, "11.0.0.0");
			// The engine is expected to copy this content into lf.licx in the package folder.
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
			// The first argument is "LICENSEPATH=<folder>\lf.licx", so its directory is the
			// extracted package folder, where config.json should also be.
			string packageFolder = Path.GetDirectoryName(arguments[0].Substring("LICENSEPATH=".Length));
			Assert.Equal("licence", File.ReadAllText(Path.Combine(packageFolder, "lf.licx")));
			Assert.Equal("{}", File.ReadAllText(Path.Combine(packageFolder, "config.json")));
			// The order is checked exactly. Where drops empty elements, such as the culture name
			// under the invariant culture, which would leave "-lang" followed directly by
			// INSTALLDIR.
			Assert.Equal(new[] { "LICENSEPATH=" + Path.Combine(packageFolder, "lf.licx"), "CENTRALCONFIG=" + Path.Combine(packageFolder, "config.json"),
				"-log", DependencyInjector.GetService<ILoggerService>().GetInstallLogsFolderPath(item, InstallationAction.Install),
				"-lang", System.Globalization.CultureInfo.CurrentUICulture.Name, "INSTALLDIR=" + Path.Combine(root, "Forms"),
				"-noui", "-silent", "-iacceptlicenseagreement" }.Where(a => a != ""), arguments);
		}

		[Fact]
		public async Task Uninstall_RunsTheKeptSetupToRemoveThenRemovesTheSetupProduct()
		{
			var (_, item) = await InstalledSetupProduct();
			// Clears the install's arguments, so the file then holds only the uninstall run.
			File.Delete(ArgumentsFile);

			// The loop below waits up to 100 × 100 ms, about 10 s, for the store to empty.
			var instance = await RunInstance(InstallationAction.Uninstall, item, Options(root, new ApplicationConfig { Unattended = true }));
			// msiexec /x of the setup product follows the setup's completion.
			for (int i = 0; i < 100 && InstalledProducts().Count > 0; i++)
			{
				await Task.Delay(100);
			}

			Assert.Equal(InstallationInstanceItemStatus.Actioned, instance.Items.Single().Status);
			// These are the engine's own arguments; the "/odll" in the setup's UninstallString is
			// not expected.
			Assert.Equal(new[] { "/remove", "/arp", "-silent" }, File.ReadAllLines(ArgumentsFile));
			Assert.Empty(InstalledProducts());
		}

		[Fact]
		public async Task Setup_EndingWithMinusOne_IsCanceled_OnInstallAndOnUninstall()
		{
			// With -1 compiled in, both the install run and the "/remove" run end with -1.
			var (install, item) = await InstalledSetupProduct(-1);

			var uninstall = (await RunInstance(InstallationAction.Uninstall, item, Options(root, new ApplicationConfig { Unattended = true }))).Items.Single();

			Assert.Equal(InstallationInstanceItemStatus.Canceled, install.Status);
			Assert.Equal(InstallationInstanceItemStatus.Canceled, uninstall.Status);
			// The install ran msiexec /i before returning -1, and a canceled uninstall doesn't go
			// on to remove it.
			Assert.Single(InstalledProducts()); // the setup product stays
		}

		[Fact]
		public async Task Setup_EndingWithAnError_Fails_OnInstallAndOnUninstall_AndKeepsTheSetupProduct()
		{
			// Exit code 1 is compiled into the setup for both runs.
			var (install, item) = await InstalledSetupProduct(1);

			var uninstall = (await RunInstance(InstallationAction.Uninstall, item, Options(root, new ApplicationConfig { Unattended = true }))).Items.Single();

			Assert.Equal(InstallationInstanceItemStatus.Failed, install.Status);
			Assert.Equal(InstallationInstanceItemStatus.Failed, uninstall.Status);
			Assert.Single(InstalledProducts());
		}

		[Fact]
		public async Task Repair_OfASetupProductUnattended_IsRefused()
		{
			var (_, item) = await InstalledSetupProduct();
			File.Delete(ArgumentsFile);

			var instance = await RunInstance(InstallationAction.Repair, item, Options(Path.Combine(root, "temp"), new ApplicationConfig { Unattended = true }));

			var done = instance.Items.Single();
			Assert.Equal(InstallationInstanceItemStatus.Failed, done.Status);
			Assert.Equal(string.Format(Errors.Unattended_Repair_Setup_NotSupported, item.ApplicationName), done.FailureReason);
			// The deleted argument log isn't recreated, which shows the refusal happens before the
			// setup is started.
			Assert.False(File.Exists(ArgumentsFile));
		}
	}
}
