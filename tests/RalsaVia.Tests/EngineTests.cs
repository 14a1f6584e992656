/*
 * Integration tests for the installer engine, plus shared helpers that the other engine test
 * classes import statically. Each test gets a unique temp folder and its own MSI_PRODUCT_STORE
 * JSON file, then rebuilds the engine's services through RalsaViaHelper. The helpers read the
 * product catalogue embedded in the engine assembly and write installed-product records. They also
 * build self-extracting packages by compiling C# at run time, add package hashes to a trust
 * catalogue, and drive one installation instance by polling until it completes.
 */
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
		/// <summary>
		/// A random per-instance folder name keeps each test's files apart from every other test's.
		/// </summary>
		private readonly string root = Path.Combine(Path.GetTempPath(), "RalsaVia.Tests." + Guid.NewGuid().ToString("N"));

		public EngineTests()
		{
			Directory.CreateDirectory(root);
			// Windows Installer stand-in: its product database for this test only.
			Environment.SetEnvironmentVariable("MSI_PRODUCT_STORE", Path.Combine(root, "msi-products.json"));
			// Services are disposed and re-registered after the variable is set, so none keeps a
			// product store path from an earlier test.
			DependencyInjector.DisposeServices();
			RalsaViaHelper.RegisterDalsavelInstallerServices();
		}

		public void Dispose()
		{
			// Services are cleared before the variable and folder go, so the next test starts with
			// no registrations.
			DependencyInjector.DisposeServices();
			Environment.SetEnvironmentVariable("MSI_PRODUCT_STORE", null);
			Directory.Delete(root, true);
		}

		// The shipped product catalogue (the byte[] resource Releases).
		internal static JObject CatalogueEntry(string productId, string catalogue = "Releases")
		{
			// The resource is looked up in the engine assembly, found through RalsaViaHelper; the
			// named entry holds UTF-8 JSON text of a product array.
			var resources = new ResourceManager("RalsaVia.Properties.Resources", typeof(RalsaViaHelper).Assembly);
			var releases = JArray.Parse(Encoding.UTF8.GetString((byte[])resources.GetObject(catalogue)));
			// Single throws unless exactly one product has the id, so a missing or duplicated
			// entry fails the test here.
			return releases.Cast<JObject>().Single(r => (string)r["ProductId"] == productId);
		}

		internal static void InstallProduct(JObject product, string version)
		{
			// This overwrites the store with a one-product array, so only the last installed
			// product is known. The record takes UpgradeCode and ProductName from the catalogue
			// entry and gets a new uppercase, braced ProductCode.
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
			// Each file becomes a dictionary initializer entry with Base64 content, so arbitrary
			// bytes survive being embedded in source text.
			string entries = string.Join(",", files.Select(f => $"{{\"{f.Key}\", \"{Convert.ToBase64String(f.Value)}\"}}"));
			// The generated Main takes the directory from the first argument starting with -o,
			// strips its quotes, and writes every embedded file there. Other arguments, such as
			// -y, are ignored.
			string source = "using System; using System.IO; using System.Linq; class Sfx { static int Main(string[] args) { "
				+ "string dir = args.First(a => a.StartsWith(\"-o\")).Substring(2).Trim('\"'); Directory.CreateDirectory(dir); "
				+ $"foreach (var f in new System.Collections.Generic.Dictionary<string, string> {{ {entries} }}) "
				+ "File.WriteAllBytes(Path.Combine(dir, f.Key), Convert.FromBase64String(f.Value)); return 0; } }";
			// The package is named "<productId> <version>.exe", the form from which the engine
			// reads product and version for local packages.
			return Compile(source, Path.Combine(folder, $"{productId} {version}.exe"));
		}

		// A managed exe (run by Mono) from C# source.
		internal static string Compile(string source, string exe)
		{
			// Only System and System.Core are referenced, so generated source may use nothing
			// beyond them and mscorlib. GenerateExecutable makes an exe whose entry point is Main.
			var result = new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource(
				new System.CodeDom.Compiler.CompilerParameters(new[] { "System.dll", "System.Core.dll" }, exe) { GenerateExecutable = true }, source);
			// Any compile error fails the test here, instead of surfacing later as a missing exe.
			Assert.Empty(result.Errors);
			return exe;
		}

		// Authenticode stand-in: the package is signed by the vendor (trust catalogue in the folder, $AUTHENTICODE_CATALOG).
		internal static void Sign(string folder, string package)
		{
			string catalog = Path.Combine(folder, "trust-catalog.txt");
			using (var sha = System.Security.Cryptography.SHA256.Create())
			{
				// Each line holds the package's uppercase hex SHA-256 followed by a subject name.
				// Appending lets several packages share one catalogue.
				File.AppendAllText(catalog, BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(package))).Replace("-", "") + " CN=Obnevio Inc., O=Obnevio Inc., C=US\n");
			}
			// The variable is set after the line is written, so the engine sees a catalogue that
			// already lists this package.
			Environment.SetEnvironmentVariable("AUTHENTICODE_CATALOG", catalog);
		}

		// One installation instance of one item through the engine, until it completes (or the time runs out).
		internal static async Task<InstallationInstance> RunInstance(InstallationAction action, IApplicationItem item, InstanceCreationOptions options)
		{
			var engine = DependencyInjector.GetService<IDownloadAndInstallService>();
			var id = Guid.NewGuid();
			// CreateInstance registers the action and item under the id; ContinueInstance then
			// starts the instance with the options and returns the live object that the loop
			// polls.
			engine.CreateInstance(id, new[] { action }, new[] { item });
			var instance = engine.ContinueInstance(id, options);
			// Polls at most 600 times at 100 ms, about a minute. The instance is returned even if
			// still incomplete, so callers check IsComplete or item status.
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

			// When verification fails, saving must return false and leave no file behind.
			Assert.False(await licenseService.SaveLicenseToFile("<License><Application Name=\"Repository Server\" Version=\"12.0\"/></License>", path));
			Assert.False(File.Exists(path));
		}

		[Fact]
		public async Task LocalPackage_BecomesAnItemOfTheCatalogueProductWithItsInstalledVersion()
		{
			var product = CatalogueEntry(ApplicationItemIds.RepositoryServer);
			InstallProduct(product, "11.0.0.0");
			var package = Path.Combine(root, ApplicationItemIds.RepositoryServer + " 12.0.1.5.exe");
			// Only two bytes are written, so the item is built from the file name and catalogue
			// without running the package.
			File.WriteAllBytes(package, new byte[] { 0x4D, 0x5A });

			var applications = DependencyInjector.GetService<IApplicationsService>();
			// Loading with AllLocal reads installed products from the store before the package
			// item is created.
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

			// A package whose id is not in the catalogue gives null rather than an exception.
			Assert.Null(await DependencyInjector.GetService<IApplicationsService>().CreateItemForLocalPackage(package));
		}
	}
}
