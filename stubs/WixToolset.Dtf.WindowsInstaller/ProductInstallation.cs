// Stand-in for WixToolset.Dtf.WindowsInstaller.ProductInstallation over the Windows Installer product database (msi.dll).
// The products are a JSON file: $MSI_PRODUCT_STORE, else <LocalApplicationData>/StandIns/msi-products.json (Mono on Linux:
// ~/.local/share/StandIns/msi-products.json); Installer and msiexec.exe write it, a missing file means nothing is installed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace WixToolset.Dtf.WindowsInstaller
{
	public enum InstallState
	{
		Absent = 2,
		Local = 3,
		Source = 4,
		Default = 5
	}

	[Flags]
	public enum UserContexts
	{
		None = 0,
		UserUnmanaged = 2,
		Machine = 4,
		All = 7
	}

	public abstract class Installation
	{
		internal Installation()
		{
		}
	}

	public class ProductInstallation : Installation
	{
		private readonly ProductRecord product;

		private ProductInstallation(ProductRecord product)
		{
			this.product = product;
		}

		public static IEnumerable<ProductInstallation> GetRelatedProducts(string upgradeCode)
		{
			return ProductStore.Load().Where(p => string.Equals(p.UpgradeCode, upgradeCode, StringComparison.OrdinalIgnoreCase))
				.Select(p => new ProductInstallation(p)).ToList();
		}

		/// <summary>
		/// userSid is ignored in this stub, while msi.dll uses it to choose whose per-user products
		/// are listed.
		/// </summary>
		public static IEnumerable<ProductInstallation> GetProducts(string productCode, string userSid, UserContexts context)
		{
			return ProductStore.Load().Where(p => (productCode == null || string.Equals(p.ProductCode, productCode, StringComparison.OrdinalIgnoreCase)) && (p.Context & context) != 0)
				.Select(p => new ProductInstallation(p)).ToList();
		}

		public string ProductCode => product.ProductCode;

		public string ProductName => product.ProductName;

		public Version ProductVersion => new Version(product.ProductVersion);

		public string InstallLocation => product.InstallLocation;

		public UserContexts Context => product.Context;

		public bool IsElevated => product.IsElevated;

		public IEnumerable<FeatureInstallation> Features => product.Features.Select(f => new FeatureInstallation(f.Key, f.Value)).ToList();
	}

	public class FeatureInstallation
	{
		internal FeatureInstallation(string featureName, InstallState state)
		{
			FeatureName = featureName;
			State = state;
		}

		public string FeatureName { get; }

		public InstallState State { get; }
	}

	internal sealed class ProductRecord
	{
		public string ProductCode { get; set; }
		public string UpgradeCode { get; set; }
		public string ProductName { get; set; }
		public string ProductVersion { get; set; }
		public string InstallLocation { get; set; }
		public UserContexts Context { get; set; }
		public bool IsElevated { get; set; }
		public Dictionary<string, InstallState> Features { get; set; } = new Dictionary<string, InstallState>();
		public Dictionary<string, string> Properties { get; set; } = new Dictionary<string, string>();
		public List<string> Files { get; set; } = new List<string>();
	}

	internal static class ProductStore
	{
		private static readonly JsonSerializerSettings settings = new JsonSerializerSettings { Formatting = Formatting.Indented, Converters = { new StringEnumConverter() } };

		private static string StorePath => Environment.GetEnvironmentVariable("MSI_PRODUCT_STORE")
			?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "StandIns", "msi-products.json");

		public static List<ProductRecord> Load()
		{
			string path = StorePath;
			return (File.Exists(path) ? JsonConvert.DeserializeObject<List<ProductRecord>>(File.ReadAllText(path), settings) : null) ?? new List<ProductRecord>();
		}

		public static void Save(List<ProductRecord> products)
		{
			string path = StorePath;
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllText(path, JsonConvert.SerializeObject(products, settings));
		}

		// The product's entry under Windows' Uninstall key (Programs and Features): machine-wide for a per-machine product.
		public static void Publish(ProductRecord product, bool installed)
		{
			RegistryKey hive = product.Context == UserContexts.Machine ? Registry.LocalMachine : Registry.CurrentUser;
			string key = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + product.ProductCode;
			if (!installed)
			{
				hive.DeleteSubKeyTree(key, false);
				return;
			}
			// This stub writes only DisplayName, while Windows Installer also records values such
			// as DisplayVersion and UninstallString under this key.
			using (RegistryKey entry = hive.CreateSubKey(key))
			{
				entry.SetValue("DisplayName", product.ProductName ?? product.ProductCode);
			}
		}

		public static ProductRecord Find(List<ProductRecord> products, string productCode)
		{
			return products.FirstOrDefault(p => string.Equals(p.ProductCode, productCode, StringComparison.OrdinalIgnoreCase));
		}
	}
}
