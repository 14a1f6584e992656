/*
 * Builds a list of installer packages from a local release feed folder whose path comes from the
 * API key service. Each .exe below that folder is read either as "<product> <version>.exe" or as
 * "<version>.exe" inside a folder named for the product. Only products listed in a known product
 * family are kept, one entry per product at its highest version. The scan runs on the first
 * GetPackages call and is reused until Reload clears it; GetPackage answers from that cached list.
 */
using RalsaVia.Abstraction;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace RalsaVia
{
    public class CustomReleaseFeedService : ICustomReleaseFeedService
    {
        private IAPIKeyService apiKeyService;
        private ILoggerService logger;
        /// <summary>
        /// Null means not scanned yet, so the next GetPackages call rescans the folder.
        /// </summary>
        private IEnumerable<LocalPackageInfo> localPackages = null;
        public CustomReleaseFeedService()
        {
            logger = DependencyInjector.GetService<ILoggerService>();
            apiKeyService = DependencyInjector.GetService<IAPIKeyService>();
        }

        public async Task<string> GetPackage(string productId, Version version)
        {
            var packages = await GetPackages();
            // Needs an exact version match, and the cache holds only the highest version per
            // product, so asking for an older version that exists on disk still gives null.
            return packages.FirstOrDefault(r => r.ProductId == productId && r.Version == version)?.FullPath;
        }

        public async Task<IEnumerable<LocalPackageInfo>> GetPackages()
        {
            if (localPackages == null)
            {
                localPackages = await GetPackagesInternal();
            }
            return localPackages;
        }

        private async Task<IEnumerable<LocalPackageInfo>> GetPackagesInternal()
        {
            var releaseFeedPath = apiKeyService.GetLocalReleaseFeed();
            // An unset or missing feed folder yields an empty list, which GetPackages caches like
            // any other result until Reload.
            if (string.IsNullOrEmpty(releaseFeedPath)) return new List<LocalPackageInfo>();
            if (!Directory.Exists(releaseFeedPath)) return new List<LocalPackageInfo>();

            var cachedPackages = new List<LocalPackageInfo>();
            var exeFiles = await Task.Run(() => Directory.EnumerateFiles(releaseFeedPath, "*.exe", SearchOption.AllDirectories));
            foreach (var file in exeFiles)
            {
                // Report 8.1.0.5353.exe or Report/8.1.0.5353.exe
                string[] split = Path.GetFileNameWithoutExtension(file).Split(' ');
                // For example "Report 8.1.0.5353" splits into product "Report" and version
                // 8.1.0.5353; names with more than one space, or whose last part is not a version,
                // are skipped.
                if (split.Length == 2)
                {
                    string productId = split[0];
                    if (Version.TryParse(split[1], out Version version))
                    {
                        TryAddPackage(cachedPackages, productId, version, file);
                    }
                }
                else if (split.Length == 1)
                {
                    if (Version.TryParse(split[0], out Version version))
                    {
                        DirectoryInfo directory = new DirectoryInfo(Path.GetDirectoryName(file)); // the direct parent directory
                        // For example Feed/Report/8.1.0.5353.exe takes product "Report" from its
                        // folder.
                        string productId = directory.Name;
                        TryAddPackage(cachedPackages, productId, version, file);
                    }
                }
            }
            return cachedPackages;
        }

        private void TryAddPackage(List<LocalPackageInfo> cachedPackages, string productId, Version availableVersion, string file)
        {
            // Released products are searched before the setup products; an ID found in neither
            // list is ignored.
            ProductFamily family = ProductFamily.ReleasedProducts.FirstOrDefault(r => r.ProductId == productId);
            if (family == null) family = ProductFamily.ReleasedSetupLfProducts.FirstOrDefault(r => r.ProductId == productId);
            if (family != null)
            {
                var package = cachedPackages.FirstOrDefault(r => r.ProductId == productId);
                if (package == null)
                {
                    cachedPackages.Add(new LocalPackageInfo()
                    {
                        ProductId = productId,
                        ProductName = family.ProductName,
                        Version = availableVersion,
                        UpgradeCode = family.UpgradeCode,
                        FullPath = file
                    });
                }
                else if (package.Version < availableVersion)
                {
                    // Only a strictly higher version replaces the kept entry, so among equal
                    // versions the first file enumerated wins; the replacement goes to the end of
                    // the list.
                    cachedPackages.Remove(package);
                    cachedPackages.Add(new LocalPackageInfo()
                    {
                        ProductId = productId,
                        ProductName = family.ProductName,
                        Version = availableVersion,
                        UpgradeCode = family.UpgradeCode,
                        FullPath = file
                    });
                }
            }
        }

        public void Reload()
        {
            localPackages = null;
        }
    }
}
