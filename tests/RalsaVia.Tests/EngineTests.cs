using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Resources;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RalsaVia.Abstraction;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RalsaVia.Tests
{
	public class EngineTests : IDisposable
	{
		private readonly string root = Path.Combine(Path.GetTempPath(), "RalsaVia.Tests." + Guid.NewGuid().ToString("N"));

		public EngineTests()
		{
			Directory.CreateDirectory(root);
			// Windows Installer stand-in: its product database for this test only.
			Environment.SetEnvironmentVariable("MSI_PRODUCT_STORE", Path.Combine(root, "msi-products.json"));
			DependencyInjector.DisposeServices();
			RalsaViaHelper.RegisterDalsavelInstallerServices();
		}

		public void Dispose()
		{
			DependencyInjector.DisposeServices();
			Environment.SetEnvironmentVariable("MSI_PRODUCT_STORE", null);
			Directory.Delete(root, true);
		}

		// The shipped product catalogue (the byte[] resource Releases).
		internal static JObject CatalogueEntry(string productId, string catalogue = "Releases")
		{
			var resources = new ResourceManager("RalsaVia.Properties.Resources", typeof(RalsaViaHelper).Assembly);
			var releases = JArray.Parse(Encoding.UTF8.GetString((byte[])resources.GetObject(catalogue)));
			return releases.Cast<JObject>().Single(r => (string)r["ProductId"] == productId);
		}

		internal static void InstallProduct(JObject product, string version)
		{
			File.WriteAllText(Environment.GetEnvironmentVariable("MSI_PRODUCT_STORE"), JsonConvert.SerializeObject(new[] { new
			{
				ProductCode = "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}",
				UpgradeCode = (string)product["UpgradeCode"],
				ProductName = (string)product["ProductName"],
				ProductVersion = version,
				Context = "Machine",
				Features = new Dictionary<string, string> { { "Server", "Local" } },
			} }));
		}

		// A self-extracting package "<ProductId> <Version>.exe" taking the 7-Zip SFX switches -y -o"<dir>" (a managed exe, run by Mono).
		internal static string MakePackage(string folder, string productId, string version, Dictionary<string, byte[]> files)
		{
			string entries = string.Join(",", files.Select(f => $"{{\"{f.Key}\", \"{Convert.ToBase64String(f.Value)}\"}}"));
			string source = "using System; using System.IO; using System.Linq; class Sfx { static int Main(string[] args) { "
				+ "string dir = args.First(a => a.StartsWith(\"-o\")).Substring(2).Trim('\"'); Directory.CreateDirectory(dir); "
				+ $"foreach (var f in new System.Collections.Generic.Dictionary<string, string> {{ {entries} }}) "
				+ "File.WriteAllBytes(Path.Combine(dir, f.Key), Convert.FromBase64String(f.Value)); return 0; } }";
			return Compile(source, Path.Combine(folder, $"{productId} {version}.exe"));
		}

		// A managed exe (run by Mono) from C# source.
		internal static string Compile(string source, string exe)
		{
			var result = new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource(
				new System.CodeDom.Compiler.CompilerParameters(new[] { "System.dll", "System.Core.dll" }, exe) { GenerateExecutable = true }, source);
			Assert.Empty(result.Errors);
			return exe;
		}

		// Authenticode stand-in: the package is signed by the vendor (trust catalogue in the folder, $AUTHENTICODE_CATALOG).
		internal static void Sign(string folder, string package)
		{
			string catalog = Path.Combine(folder, "trust-catalog.txt");
			using (var sha = System.Security.Cryptography.SHA256.Create())
			{
				File.AppendAllText(catalog, BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(package))).Replace("-", "") + " CN=Obnevio Inc., O=Obnevio Inc., C=US\n");
			}
			Environment.SetEnvironmentVariable("AUTHENTICODE_CATALOG", catalog);
		}

		// A signed Repository Server 12.0.0.0 package whose manifest asks for a licence (GetLicense preamble) and whose ".msi"
		// (Windows Installer stand-in) installs readme.txt into installDir.
		internal static string MakeLicensedPackage(string folder, string installDir)
		{
			var product = CatalogueEntry(ApplicationItemIds.RepositoryServer);
			string msi = JsonConvert.SerializeObject(new
			{
				Property = new Dictionary<string, string> { { "ProductCode", "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}" }, { "UpgradeCode", (string)product["UpgradeCode"] },
					{ "ProductName", (string)product["ProductName"] }, { "ProductVersion", "12.0.0.0" }, { "INSTALLDIR", installDir } },
				Feature = new Dictionary<string, int> { { "Server", 1 } },
				File = new Dictionary<string, string> { { "readme.txt", "Repository Server" } },
			});
			string manifest = JsonConvert.SerializeObject(new
			{
				ID = ApplicationItemIds.RepositoryServer, Name = (string)product["ProductName"], Version = "12.0.0.0", InstallerFile = "RepositoryServer.msi",
				PackageType = "LFMsi", PackageTypeVersion = 2, Preambles = new[] { new { PreambleType = "GetLicense" } },
			});
			string package = MakePackage(folder, ApplicationItemIds.RepositoryServer, "12.0.0.0", new Dictionary<string, byte[]> { { "package.manifest", Encoding.UTF8.GetBytes(manifest) }, { "RepositoryServer.msi", Encoding.UTF8.GetBytes(msi) } });
			Sign(folder, package);
			return package;
		}

		// One installation instance of one item through the engine, until it completes (or the time runs out).
		internal static async Task<InstallationInstance> RunInstance(InstallationAction action, IApplicationItem item, InstanceCreationOptions options)
		{
			var engine = DependencyInjector.GetService<IDownloadAndInstallService>();
			var id = Guid.NewGuid();
			engine.CreateInstance(id, new[] { action }, new[] { item });
			var instance = engine.ContinueInstance(id, options);
			for (int i = 0; i < 600 && !instance.IsComplete; i++)
			{
				await Task.Delay(100);
			}
			return instance;
		}

		[Fact]
		public async Task LicenseService_RefusesALicenseTheReaderCannotVerify()
		{
			// The licence reader (007) verifies every licence before it is saved; it cannot verify any here.
			string path = Path.Combine(root, "lf.licx");
			var licenseService = DependencyInjector.GetService<IApplicationLicenseService>();

			Assert.False(await licenseService.SaveLicenseToFile("<License><Application Name=\"Repository Server\" Version=\"12.0\"/></License>", path));
			Assert.False(File.Exists(path));
		}

		[Fact]
		public async Task LocalPackage_BecomesAnItemOfTheCatalogueProductWithItsInstalledVersion()
		{
			var product = CatalogueEntry(ApplicationItemIds.RepositoryServer);
			InstallProduct(product, "11.0.0.0");
			var package = Path.Combine(root, ApplicationItemIds.RepositoryServer + " 12.0.1.5.exe");
			File.WriteAllBytes(package, new byte[] { 0x4D, 0x5A });

			var applications = DependencyInjector.GetService<IApplicationsService>();
			await applications.LoadApplications(FallbackLoadApplications.AllLocal);
			var item = await applications.CreateItemForLocalPackage(package);

			Assert.Contains(await applications.GetApplications(), a => a.ProductID == ApplicationItemIds.RepositoryServer && a.InstalledVersion == new Version(11, 0, 0, 0));
			Assert.Equal(ApplicationItemIds.RepositoryServer, item.ProductID);
			Assert.Equal((string)product["ProductName"], item.ApplicationName);
			Assert.Equal(new Version(12, 0, 1, 5), item.AvailableVersion);
			Assert.Equal(new Version(11, 0, 0, 0), item.InstalledVersion);
			Assert.Equal(package, item.PackagePath);
		}

		[Fact]
		public async Task LocalPackage_OfAProductMissingFromTheCatalogue_GivesNoItem()
		{
			var package = Path.Combine(root, "NoSuchProduct 1.0.0.0.exe");
			File.WriteAllBytes(package, new byte[] { 0x4D, 0x5A });

			Assert.Null(await DependencyInjector.GetService<IApplicationsService>().CreateItemForLocalPackage(package));
		}

		[Fact]
		public async Task UninstallInstance_RemovesTheInstalledProductAndCompletes()
		{
			var product = CatalogueEntry(ApplicationItemIds.RepositoryServer);
			InstallProduct(product, "11.0.0.0");
			var applications = DependencyInjector.GetService<IApplicationsService>();
			await applications.LoadApplications(FallbackLoadApplications.AllLocal);
			var item = (await applications.GetApplications()).Single(a => a.ProductID == ApplicationItemIds.RepositoryServer);

			var instance = await RunInstance(InstallationAction.Uninstall, item, new InstanceCreationOptions(root, null, null, false, root));

			Assert.True(instance.IsComplete);
			Assert.Equal(InstallationInstanceItemStatus.Actioned, instance.Items.Single().Status);
			Assert.Empty(JArray.Parse(File.ReadAllText(Environment.GetEnvironmentVariable("MSI_PRODUCT_STORE"))));
		}

		[Fact]
		public async Task InstallInstance_ExtractsTheSignedPackageAndInstallsItsMsi_UnlicensedWithANote()
		{
			string installDir = Path.Combine(root, "installed");
			string package = MakeLicensedPackage(root, installDir);

			var item = await DependencyInjector.GetService<IApplicationsService>().CreateItemForLocalPackage(package);
			var instance = await RunInstance(InstallationAction.Install, item, new InstanceCreationOptions(root, null, null, true, Path.Combine(root, "temp")));
			Environment.SetEnvironmentVariable("AUTHENTICODE_CATALOG", null);

			var done = instance.Items.Single();
			Assert.True(instance.IsComplete, done.Status + " " + done.FailureReason);
			Assert.Equal(InstallationInstanceItemStatus.Actioned, done.Status);
			Assert.Equal("Repository Server", File.ReadAllText(Path.Combine(installDir, "readme.txt")));
			Assert.Equal("12.0.0.0", (string)JArray.Parse(File.ReadAllText(Environment.GetEnvironmentVariable("MSI_PRODUCT_STORE"))).Single()["ProductVersion"]);
			// No licensing configuration: the licence preamble's result reaches the engine as a warning.
			Assert.Contains(done.AdditionalNotes, n => n.Type == AdditionalNoteType.Warning && n.Note == "Licensing is Needed");
			// The engine keeps the installed package in its machine-wide install media cache.
			string cached = Path.Combine(PathConstants.InstallMediaCache, ApplicationItemIds.RepositoryServer);
			Assert.True(File.Exists(Path.Combine(cached, "12.0.0.0.exe")));
			Directory.Delete(cached, true);
		}
	}
}
