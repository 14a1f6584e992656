// Stands in for the vendor's support-site back end: installation codes (API keys) with the products each may get, from a
// JSON config file; released packages from a folder laid out like the installer's own local release feed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Newtonsoft.Json;

namespace SupportSite
{
	class Config
	{
		// installation code -> product id -> what the support site holds for that customer and product
		public Dictionary<string, Dictionary<string, Entitlement>> ApiKeys = new Dictionary<string, Dictionary<string, Entitlement>>();
		// product id -> its release-feed fields
		public Dictionary<string, Product> Products = new Dictionary<string, Product>();
	}

	class Entitlement
	{
		public string ActivationKey, SerialNumber;
	}

	class Product
	{
		public string Name, UpgradeCode, MSIUpgradeCode, KbUrl, Description;
		public bool RequiresElevation = true;
	}

	class Package
	{
		public string ProductId, Path, RelativePath;
		public Version Version;
		public DateTime ReleaseDate => File.GetLastWriteTimeUtc(Path).Date;
	}

	class Catalog
	{
		readonly string configFile, folder;
		readonly Dictionary<string, Tuple<DateTime, long, string>> checksums = new Dictionary<string, Tuple<DateTime, long, string>>();

		public Catalog(string configFile, string folder)
		{
			this.configFile = Path.GetFullPath(configFile);
			this.folder = Path.GetFullPath(folder);
		}

		// Read on every request, so edits to the file take effect at once.
		public Config Config => JsonConvert.DeserializeObject<Config>(File.ReadAllText(configFile)) ?? new Config();

		// "<ProductId> <Version>.exe" anywhere below the folder, or "<ProductId>/<Version>.exe" (as CustomReleaseFeedService reads them)
		public List<Package> Packages()
		{
			var result = new List<Package>();
			foreach (string file in Directory.EnumerateFiles(folder, "*.exe", SearchOption.AllDirectories))
			{
				string[] parts = Path.GetFileNameWithoutExtension(file).Split(' ');
				string id = parts.Length == 2 ? parts[0] : parts.Length == 1 ? new DirectoryInfo(Path.GetDirectoryName(file)).Name : null;
				if (id != null && Version.TryParse(parts[parts.Length - 1], out Version version))
				{
					result.Add(new Package { ProductId = id, Version = version, Path = file, RelativePath = file.Substring(folder.Length).TrimStart('/', '\\').Replace('\\', '/') });
				}
			}
			return result;
		}

		// Highest version per product id, optionally limited to one major.minor
		public Package Latest(List<Package> packages, string productId, int? major = null, int? minor = null)
		{
			return packages.Where(p => p.ProductId == productId && (major == null || p.Version.Major == major) && (minor == null || p.Version.Minor == minor))
				.OrderByDescending(p => p.Version).FirstOrDefault();
		}

		// Upper-case hex SHA-256, as ApplicationPackageService compares it; cached while the file is unchanged
		public string Checksum(Package package)
		{
			var info = new FileInfo(package.Path);
			lock (checksums)
			{
				if (checksums.TryGetValue(package.Path, out var cached) && cached.Item1 == info.LastWriteTimeUtc && cached.Item2 == info.Length)
				{
					return cached.Item3;
				}
			}
			string hash;
			using (var sha = SHA256.Create())
			using (var stream = File.OpenRead(package.Path))
			{
				hash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
			}
			lock (checksums)
			{
				checksums[package.Path] = Tuple.Create(info.LastWriteTimeUtc, info.Length, hash);
			}
			return hash;
		}
	}
}
