/*
 * Builds the list of products a user can install or already has installed, by merging three
 * sources. The first is the Support Site's list of eligible packages, or a custom feed when
 * offline. The second is a release feed that starts from the built-in product definitions and may
 * be enriched over HTTP. The third is the Windows Installer records found by upgrade code.
 * LoadApplications runs CalculatedAvailableAndInstalledApplications, which maps each released
 * upgrade code to its installed record or null, sorts every eligible package into an available or
 * an installed bucket, and leaves GenerateApplicationItems to turn both buckets into one
 * name-sorted list. The three cached collections are replaced together only after a load succeeds,
 * and the getters read them, so they return nothing until a load has run; the
 * FallbackLoadApplications value decides which network sources are skipped.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using RalsaVia.Abstraction;
using RalsaVia.Exceptions;
using RalsaVia.Properties;
using Microsoft.Win32;
using Newtonsoft.Json;
using WixToolset.Dtf.WindowsInstaller;
using Installation = WixToolset.Dtf.WindowsInstaller.Installation;

namespace RalsaVia
{
    public class ApplicationsService : IApplicationsService
    {
        /// <summary>
        /// Cached list returned by GetApplications. It stays empty until a load succeeds, and while
        /// it is empty each GetApplications call loads again.
        /// </summary>
        private IEnumerable<IApplicationItem> applications = new List<IApplicationItem>();
        /// <summary>
        /// Packages eligible to install that have no installed record. The field is replaced as a
        /// whole on each successful load and is never edited in place.
        /// </summary>
        private IEnumerable<DistributionPortalApplicationPackageInfo> availableApplications = new List<DistributionPortalApplicationPackageInfo>();
        /// <summary>
        /// Entries paired with an installed record, including installed released products that have
        /// no eligible package. GetInstalledPackages, GetInstalledApplications and
        /// GetInstalledApplication all read from it.
        /// </summary>
        private IEnumerable<DistributionPortalApplicationPackageInfo> installedApplications = new List<DistributionPortalApplicationPackageInfo>();
        private ILoggerService logger;
        private ISupportSiteHttpService httpService;
        /// <summary>
        /// Backing store for ContingencyGraph. It is static, so every instance shares one map,
        /// including the entries added while loading.
        /// </summary>
        private static Dictionary<string, IProductContingencyInfo> contingencies;
        /// <summary>
        /// Mode reused by GetApplications when it has to load. It holds the enum's default value
        /// until LoadApplications assigns it, and it becomes AllLocal after a failed load.
        /// </summary>
        private FallbackLoadApplications defaultFallbackLoadApplications;

        /// <summary>
        /// Resolves the logger and the Support Site HTTP service once, at construction, so both
        /// must be registered with DependencyInjector before this service is created. Other
        /// services are looked up at each use.
        /// </summary>
        public ApplicationsService()
        {
            logger = DependencyInjector.GetService<ILoggerService>();
            httpService = DependencyInjector.GetService<ISupportSiteHttpService>();
        }

        /// <summary>
        /// Loads lazily: the first call, or any call made after a load produced an empty list, runs
        /// LoadApplications with the last mode set. A failed load reaches the caller as
        /// ApplicationListFailedLoadException.
        /// </summary>
        public async Task<IEnumerable<IApplicationItem>> GetApplications()
        {
            if (applications.Count() == 0)
            {
                await LoadApplications(defaultFallbackLoadApplications);
            }
            return applications;
        }

        public async Task<IApplicationItem> GetLFDSApplication()
        {
            // Returns the first item, in name-sorted order, whose product ID begins with the LFDS
            // prefix. Items with a null or empty ID are skipped, and the result is null when
            // nothing matches.
            return (await GetApplications()).FirstOrDefault(item => !string.IsNullOrEmpty(item.ProductID) && item.ProductID.StartsWith(ProductInfo.ProductID_LFDS));
        }

        public IEnumerable<ISupportSiteApplicationPackageInfo> GetAvailablePackages()
        {
            // The projection runs over the collection held by the field at the time of this call.
            // A later load swaps the field, but an already returned sequence keeps the old
            // collection.
            return availableApplications.Select(app => app.Package);
        }

        public IEnumerable<ISupportSiteApplicationPackageInfo> GetInstalledPackages()
        {
            // Package side of each installed entry. For installed products that had no eligible
            // package, this is a stub package whose version is null.
            return installedApplications.Select(app => app.Package);
        }

        public IEnumerable<IInstalledApplication> GetInstalledApplications()
        {
            // Installed records in bucket order. Every element is non-null, because entries only
            // enter this bucket with a record attached.
            return installedApplications.Select(app => app.InstalledApplication);
        }

        /// <summary>
        /// Matches either the primary or the MSI upgrade code, ignoring case, so a caller may pass
        /// either one. Codes stored by the main loading pass use the braced form from
        /// NormalizeUpgradeCode, so a code without braces does not match them.
        /// </summary>
        public IInstalledApplication GetInstalledApplication(string upgradeCode)
        {
            // An empty or null request returns null here. Otherwise, because string.Compare treats
            // two nulls as equal, a null request would match entries whose MSI code was never set.
            if (string.IsNullOrEmpty(upgradeCode))
            {
                return null;
            }
            var installedApplication = installedApplications.FirstOrDefault(app => string.Compare(app.UpgradeCode, upgradeCode, ignoreCase: true) == 0 || string.Compare(app.MSIUpgradeCode, upgradeCode, ignoreCase: true) == 0);
            return installedApplication?.InstalledApplication;
        }

        /// <summary>
        /// Returns null when the path cannot be parsed, or when it names a product that is in
        /// neither built-in product list.
        /// </summary>
        public async Task<IApplicationItem> CreateItemForLocalPackage(string packagePath)
        {
            // A file whose name is missing the product ID will fail
            if (TryParsePackageName(packagePath, out var productId, out var availableVersion))
            {
                // Add to installed app lists so that we can determine installed version in case a previous version is already installed
                var (_, installedApps) = await CalculatedAvailableAndInstalledApplications(FallbackLoadApplications.AllLocal);
                // Only the installed half of the result is used. With AllLocal no eligible
                // packages are fetched, so every non-null installed record reaches that list
                // through the leftover pass of CalculatedAvailableAndInstalledApplications.
                return CreateItemForLocalPackageInternal(packagePath, productId, availableVersion,
                    installedApps.Select(x => x.InstalledApplication));
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Accepts two naming shapes: "&lt;productId&gt; &lt;version&gt;.&lt;ext&gt;", or a file
        /// named just "&lt;version&gt;.&lt;ext&gt;" inside a folder named after the product. For
        /// example, pkgs\WebSts 11.0.1.2.exe and pkgs\WebSts\11.0.1.2.exe both yield WebSts and
        /// version 11.0.1.2.
        /// </summary>
        private bool TryParsePackageName(string packagePath, out string productId,
            out Version availableVersion)
        {
            // Only the last extension is removed, so a version-only name with no extension loses
            // its last component: a file named 11.0.1 becomes 11.0.
            var file = Path.GetFileNameWithoutExtension(packagePath);
            // Splitting on single spaces means a product ID that contains a space, or a name with
            // a double space, gives more than two parts and fails.
            var parts = file.Split(' ');
            if (parts.Length == 2)
            {
                // Version.TryParse needs two to four numeric components. A bare 11 therefore
                // fails, and the method falls through to return false.
                if (Version.TryParse(parts[1], out availableVersion))
                {
                    productId = parts[0];
                    return true;
                }
            }
            // Try it if there is just the version as a file name and the product ID as the folder
            else if (parts.Length == 1 && Version.TryParse(parts[0], out availableVersion))
            {
                // The name of the immediate parent folder becomes the product ID. It is not
                // checked here; an unknown ID is rejected later by
                // CreateItemForLocalPackageInternal.
                var di = new DirectoryInfo(Path.GetDirectoryName(packagePath));
                productId = di.Name;
                return true;
            }

            // Out parameters must be assigned on every path, so every failure clears both.
            productId = null;
            availableVersion = null;
            return false;
        }

        /// <summary>
        /// Looks the product up in the released list first and the setup list second, using exact
        /// case-sensitive ID matches. It returns null when neither list has the product.
        /// </summary>
        private IApplicationItem CreateItemForLocalPackageInternal(string packagePath, string productId,
            Version availableVersion, IEnumerable<InstalledApplication> installedApplications)
        {
            var releaseInfo = ProductFamily.ReleasedProducts.FirstOrDefault(r => r.ProductId == productId);
            if (releaseInfo == null)
            {
                releaseInfo =
                    ProductFamily.ReleasedSetupLfProducts.FirstOrDefault(r => r.ProductId == productId);
            }

            if (releaseInfo != null)
            {
                // The installed record supplies the current version and the upgrade code. When
                // nothing is installed, both stay null and the item only offers the local package.
                // The null-conditional access guards against null elements in the list.
                var installedApplication = installedApplications.FirstOrDefault(x => x?.ProductId == productId);
                // RequireElevation defaults to true when unset. It is passed twice: once as the
                // elevation flag and once in the position where
                // ConvertPackageInfoToApplicationItem passes the machine-context flag. The package
                // path fills the slot that remote items leave null.
                return new ApplicationItem(
                    productId,
                    releaseInfo.ProductName,
                    "",
                    installedApplication?.Version,
                    availableVersion,
                    "",
                    "",
                    installedApplication?.UpgradeCode,
                    releaseInfo.RequireElevation.GetValueOrDefault(true),
                    null,
                    releaseInfo.RequireElevation.GetValueOrDefault(true),
                    null,
                    packagePath,
                    installedApplication
                );
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Returns null for a null ID or an ID absent from the map. Lookups are case-sensitive
        /// because the map uses the default string comparer, and IDs added during loading are found
        /// too.
        /// </summary>
        public IProductContingencyInfo GetContingencyInfo(string productId)
        {
            if ((productId != null) && ContingencyGraph.ContainsKey(productId))
            {
                return ContingencyGraph[productId];
            }
            return null;
        }

        /// <summary>
        /// Both buckets are computed before any field is touched, so a failure leaves the previous
        /// lists in place. The fields and the remembered mode are then set together.
        /// </summary>
        public async Task LoadApplications(FallbackLoadApplications fallback)
        {
            try
            {
                var (availableApps, installedApps) = await CalculatedAvailableAndInstalledApplications(fallback);
                availableApplications = availableApps;
                installedApplications = installedApps;
                applications = GenerateApplicationItems(availableApps, installedApps);
                defaultFallbackLoadApplications = fallback;
            }
            // We don't want *any* inconsistencies like invalid JSON, mistyped fields in our files, etc. to be not reported, so we'll catch all exceptions here
            catch (Exception ex)
            {
                // Switching to AllLocal makes the next lazy load avoid both the Support Site and
                // the remote feed. The new exception carries only the original exception's
                // message.
                defaultFallbackLoadApplications = FallbackLoadApplications.AllLocal;
                throw new ApplicationListFailedLoadException(ex.Message);
            }
        }

        /// <summary>
        /// Available items go first. An installed entry is appended only when no item already in
        /// the list has its product ID, so an ID present in both buckets appears once, in its
        /// available form. The final sort uses culture-sensitive comparison of application names
        /// and treats null items or null names as empty.
        /// </summary>
        private IEnumerable<IApplicationItem> GenerateApplicationItems(IEnumerable<DistributionPortalApplicationPackageInfo> availableApps, IEnumerable<DistributionPortalApplicationPackageInfo> installedApps)
        {
            // Construct the list of apps to show on the list page.
            // Add all of the available ones first.
            var applications = availableApps.Select(x => ConvertPackageInfoToApplicationItem(x)).ToList();

            // Add any installed ones. We used to just skip ones with installed version in the above loops.
            // That's the wrong approach because LFDS upgrade will sometimes not install the latest version because another
            // one is already present but somehow the installed version is not detected properly. LFDS has the unique rule
            // of upgrading to the latest version warranted by the license. So for LFDS we must add the available versions
            // and the installed versions to the applications list.
            foreach (var installed in installedApps)
            {
                bool found = false;
                foreach (var item in applications)
                {
                    // Product IDs are compared with ordinal, case-sensitive equality, so an
                    // installed entry whose ID differs only in case is added as a separate item.
                    if ((item).ProductID == installed.InstalledApplication.ProductId)
                    {
                        found = true;
                        break;
                    }
                }
                if (!found)
                {
                    applications.Add(ConvertPackageInfoToApplicationItem(installed));
                }
            }

            // Sort by display name
            applications.Sort((x, y) => string.Compare(x?.ApplicationName ?? string.Empty, y?.ApplicationName ?? string.Empty));

            return applications;
        }

        private IApplicationItem ConvertPackageInfoToApplicationItem(DistributionPortalApplicationPackageInfo packageInfo)
        {
            // The product ID comes from the package, falling back to the installed record when the
            // package ID is null or empty.
            var productId = string.IsNullOrEmpty(packageInfo.Package.ProductId) ? packageInfo.InstalledApplication?.ProductId : packageInfo.Package.ProductId;
            // A description that ProductInfo knows for the ID wins over the description taken from
            // the feed.
            var product = new ProductInfo(productId);
            // Entries that are not installed get a null current version and a false
            // machine-context flag.
            var currentVersion = packageInfo.InstalledApplication != null ? packageInfo.InstalledApplication.Version : null;
            var isMachineContext = packageInfo.InstalledApplication != null ? packageInfo.InstalledApplication.IsMachineContext : false;
            return new ApplicationItem(
                productId,
                packageInfo.Package.ProductName,
                string.IsNullOrEmpty(product.Description) ? packageInfo.Package.Description : product.Description,
                currentVersion,
                packageInfo.Package.Version,
                Resources.ApplicationsList_ReleaseNotes,
                packageInfo.KbUrl,
                packageInfo.UpgradeCode,
                packageInfo.RequiresElevation,
                packageInfo.Package.Checksum,
                isMachineContext,
                packageInfo.ActivationKeys.AsReadOnly(),
                null,
                packageInfo.InstalledApplication);
        }

        /// <summary>
        /// Returns a list of available software to install, with a separate list of which of those are already installed.
        /// This does *not* include the current software (setup configuration utility).
        /// </summary>
        /// <returns></returns>
        private async Task<Tuple<IEnumerable<DistributionPortalApplicationPackageInfo>, IEnumerable<DistributionPortalApplicationPackageInfo>>> CalculatedAvailableAndInstalledApplications(FallbackLoadApplications fallback)
        {
            // Both buckets start empty and fill only in the loop below. The first two branches of
            // that loop therefore fire only when an earlier eligible package in the same pass had
            // the same upgrade code.
            List<DistributionPortalApplicationPackageInfo> availableApps = new List<DistributionPortalApplicationPackageInfo>();
            List<DistributionPortalApplicationPackageInfo> installedApps = new List<DistributionPortalApplicationPackageInfo>();

            // Get list of installed products
            var installedApplications = await GetMappingOfReleasedProductsToInstalledApplicationsAsync(fallback);

            // Get list of releases
            IReadOnlyDictionary<string, ReleaseFeedItem> releaseFeedItems = await GetReleaseFeedListing(fallback);

            // Generate list of applications to list in the setup configuration utility:
            // 1. Available package eligible per Support Site
            // 2. Present in release feed
            // 3. Either exact same version as an available eligible package or is already installed
            foreach (var package in await GetEligibleApplications(fallback))
            {
                // Check that the release feed contains the product
                if (!releaseFeedItems.ContainsKey(package.ProductId))
                {
                    // Packages are matched to the feed by exact product ID; the feed dictionary's
                    // default comparer makes this match case-sensitive.
                    logger.LogMessage($"Excluding {package.ProductName} from the applications list because the release feed does not contain any items for product ID {package.ProductId}.");
                    continue;
                }

                // The feed's name and description overwrite the package's own values, mutating the
                // package object that is later stored in a bucket.
                var releaseFeedItem = releaseFeedItems[package.ProductId];
                package.ProductName = releaseFeedItem.Name;
                package.Description = releaseFeedItem.Description;

                // Normalized the same way as in
                // GetMappingOfReleasedProductsToInstalledApplicationsAsync, so the result equals
                // that map's key for the same feed item.
                var upgradeCode = NormalizeUpgradeCode(releaseFeedItem.UpgradeCode, releaseFeedItem.Name);
                // Stays empty when the feed has no MSI code, and GetInstalledApplication returns
                // null for an empty request, so this value never produces a match there.
                var msiUpgradeCode = string.Empty;
                if (!string.IsNullOrEmpty(releaseFeedItem.MSIUpgradeCode))
                {
                    msiUpgradeCode = NormalizeUpgradeCode(releaseFeedItem.MSIUpgradeCode, releaseFeedItem.Name);
                }

                // A later package with an upgrade code already seen, such as another license for
                // the same product, only adds its activation key to the entry created for the
                // first package. That entry keeps the first package's version and details.
                if (installedApps.Any(x => string.Compare(x.UpgradeCode, upgradeCode, ignoreCase: true) == 0))
                {
                    var installedApp = installedApps.First(x => string.Compare(x.UpgradeCode, upgradeCode, ignoreCase: true) == 0);
                    // A package without an activation key adds nothing to the existing entry.
                    if (!string.IsNullOrEmpty(package.ActivationKey))
                    {
                        installedApp.ActivationKeys.Add(new ActivationKey(package.ProductName, package.SerialNumber, package.ActivationKey));
                    }
                }
                else if (availableApps.Any(x => string.Compare(x.UpgradeCode, upgradeCode, ignoreCase: true) == 0))
                {
                    var availableApp = availableApps.First(x => string.Compare(x.UpgradeCode, upgradeCode, ignoreCase: true) == 0);
                    if (!string.IsNullOrEmpty(package.ActivationKey))
                    {
                        availableApp.ActivationKeys.Add(new ActivationKey(package.ProductName, package.SerialNumber, package.ActivationKey));
                    }
                }
                else if (!installedApplications.ContainsKey(upgradeCode))
                {
                    // Skip any as-of-yet-unreleased products
                    logger.LogMessage($"Excluding {package.ProductName} from the applications list because its upgrade code {upgradeCode} is not in the list of releases.");
                    // Reached when the feed item's normalized code is not a key of the installed
                    // map. This happens, for example, when the mapping pass skipped that feed item
                    // because its ID or both of its upgrade codes were empty.
                    continue;
                }
                else
                {
                    // A product missing from the contingency map is added as top-level with no
                    // contingencies. This changes the static map for every later caller, including
                    // GetContingencyInfo.
                    if (!ContingencyGraph.ContainsKey(package.ProductId))
                    {
                        ContingencyGraph.Add(package.ProductId, new ProductContingencyInfo() { IsTopLevel = true, Contingencies = new string[] { } });
                        logger.LogMessage($"Product with ID {package.ProductId} is missing from the contingencies map and will be assumed to be top-level without any contingent applications.");
                    }

                    var available = installedApplications[upgradeCode] == null; // if we don't know what version is installed, assume we need it for the time being (maybe the feed is wrong, etc.) **but** no more dependent on cached releases metadata
                    // A null map value means released but not installed. Such a code yields an
                    // available entry; a code with a record yields an installed entry that carries
                    // the record.
                    var appPackageInfo = new DistributionPortalApplicationPackageInfo()
                    {
                        Description = releaseFeedItem.Description,
                        Package = package,
                        RequiresElevation = releaseFeedItem.RequiresElevation,
                        UpgradeCode = upgradeCode,
                        MSIUpgradeCode = msiUpgradeCode,
                        KbUrl = releaseFeedItem.KbUrl,
                    };
                    if (!string.IsNullOrEmpty(package.ActivationKey))
                    {
                        // The activation key is stored together with the package's product name
                        // and serial number.
                        appPackageInfo.ActivationKeys.Add(new ActivationKey(package.ProductName, package.SerialNumber, package.ActivationKey));
                    }
                    // After this block the code is removed from the map, which keeps its record
                    // out of the leftover pass below. A later package with the same code then
                    // takes one of the first two branches, because its entry is now in a bucket.
                    if (available)
                    {
                        availableApps.Add(appPackageInfo);
                    }
                    else
                    {
                        appPackageInfo.InstalledApplication = installedApplications[upgradeCode];
                        installedApps.Add(appPackageInfo);
                    }
                    // Add this to the list of things already known to be found
                    installedApplications.Remove(upgradeCode);
                }
            }

            // Include as of yet unreleased products that are installed on the system
            // This seems to be strictly the MSI installed apps which aren't in the release feed
            foreach (var unknownInstalledApplication in installedApplications.Values)
            {
                // Entries left in the map are released products with no eligible package. Null
                // ones are not installed and are dropped; non-null ones are listed as installed,
                // with a package whose version is null and with no description, KbUrl or
                // activation keys.
                if (unknownInstalledApplication != null)
                {
                    var appPackageInfo = new DistributionPortalApplicationPackageInfo()
                    {
                        InstalledApplication = unknownInstalledApplication,
                        Package = new SupportSiteApplicationPackageInfo()
                        {
                            ProductId = unknownInstalledApplication.ProductId,
                            ProductName = unknownInstalledApplication.ProductName,
                            Version = null
                        },
                        RequiresElevation = unknownInstalledApplication.RequiresElevation,
                        UpgradeCode = unknownInstalledApplication.UpgradeCode
                    };
                    installedApps.Add(appPackageInfo);
                }
            }

            // Tuple.Create builds a System.Tuple, which callers deconstruct as (available,
            // installed).
            return Tuple.Create(
                availableApps.AsEnumerable(),
                installedApps.AsEnumerable()
            );
        }

        /// <summary>
        /// Produces the braced, upper-case GUID form: 0f8fad5b-d9cb-469f-a165-70867728950e becomes
        /// {0F8FAD5B-D9CB-469F-A165-70867728950E}, and input with or without braces parses alike.
        /// Anything that is not a GUID, null included, is logged and returned unchanged.
        /// </summary>
        private string NormalizeUpgradeCode(string upgradeCode, string productName)
        {
            if (Guid.TryParse(upgradeCode, out var parsedUpgradeCode))
            {
                return $"{{{parsedUpgradeCode.ToString().ToUpperInvariant()}}}";
            }
            else
            {
                logger.LogError($"{productName} had an upgrade code of {upgradeCode}, which is not a GUID. {productName} will not be available for installation.");
                return upgradeCode;
            }
        }

        /// <summary>
        /// Generates a map of upgrade codes to installed application WiX registration items.
        /// </summary>
        /// <returns>All released Obnevio upgrade codes (the keys), with the WiX object as their value, or null if not installed.</returns>
        private async Task<IDictionary<string, InstalledApplication>> GetMappingOfReleasedProductsToInstalledApplicationsAsync(FallbackLoadApplications fallback)
        {
            // Keys compare case-insensitively. A null value records a released product that is not
            // installed, which CalculatedAvailableAndInstalledApplications reads as available.
            var installedAppsMap = new Dictionary<string, InstalledApplication>(StringComparer.InvariantCultureIgnoreCase);
            // The listing is fetched here independently of the caller's own call to
            // GetReleaseFeedListing.
            foreach (var kvp in await GetReleaseFeedListing(fallback))
            {
                var releaseFeedItem = kvp.Value;
                // If we have no GUID set, this is an invalid value, skip it
                if (string.IsNullOrEmpty(releaseFeedItem?.Id) || (string.IsNullOrEmpty(releaseFeedItem?.UpgradeCode) && string.IsNullOrEmpty(releaseFeedItem?.MSIUpgradeCode)))
                {
                    // Entries without an ID, or with neither upgrade code, never enter the map, so
                    // their packages are later excluded as unreleased.
                    continue;
                }

                var upgradeCode = NormalizeUpgradeCode(releaseFeedItem?.UpgradeCode, releaseFeedItem?.Name);

                // Get installed app from WiX API
                var installedApplication = GetInstalledApplicationFromWix(upgradeCode);

                // If releaseFeedItem.MSIUpgradeCode is present, use that to see if we have that installed
                if (!string.IsNullOrEmpty(releaseFeedItem?.MSIUpgradeCode))
                {
                    var msiUpgradeCode = NormalizeUpgradeCode(releaseFeedItem?.MSIUpgradeCode, releaseFeedItem?.Name);
                    var msiInstalledApplication = GetInstalledApplicationFromWix(msiUpgradeCode);
                    // When only the MSI is installed, its record takes over and adopts the primary
                    // code, so later lookups by the feed's upgrade code find it. When both are
                    // installed, the primary record keeps its product code but reports the MSI's
                    // name and version.
                    if (msiInstalledApplication != null)
                    {
                        // If unrelated app has been uninstalled but MSI has been installed, create an installed application reporing the MSI
                        if (installedApplication == null)
                        {
                            msiInstalledApplication.UpgradeCode = upgradeCode;
                            msiInstalledApplication.MSIUpgradeCode = msiUpgradeCode;
                            installedApplication = msiInstalledApplication;
                        }
                        else
                        {
                            installedApplication.ProductName = msiInstalledApplication.ProductName;
                            installedApplication.MSIUpgradeCode = msiUpgradeCode;
                            installedApplication.Version = msiInstalledApplication.Version;
                        }
                    }
                    else if (installedApplication != null)
                    {
                        installedApplication.MSIUpgradeCode = msiUpgradeCode;
                    }
                }

                var products = ProductFamily.ReleasedProducts.Where(x => string.Equals(x.ProductId, releaseFeedItem.Id, StringComparison.OrdinalIgnoreCase) && string.Equals(x.UpgradeCode, upgradeCode, StringComparison.OrdinalIgnoreCase));
                // A product with excluded features counts as installed only if some installed
                // feature lies outside that set. Otherwise the record becomes null, which means
                // not installed.
                if (products != null && products.Count() > 0 && installedApplication != null && products.First().ExcludedFeatures?.Count > 0)
                {
                    installedApplication = CheckInstalledFeaturesNotAllExcluded(products.First(), installedApplication);
                }
                //Legacy products check
                else if (products != null && products.Count() > 0 && installedApplication == null)
                {
                    if (products.First().LegacyProduct?.LegacyFeatures?.Count > 0)
                    {
                        installedApplication = CheckLegacyInstalledApplication(products.First(), installedApplication, upgradeCode);
                    }
                }
                // Populate properties that aren't provided in WiX installation records
                if (installedApplication != null)
                {
                    // The feed's ID and name replace what the installer record reported. An empty
                    // feed name leaves the record's own name in place.
                    installedApplication.ProductId = releaseFeedItem.Id;
                    if (!string.IsNullOrEmpty(releaseFeedItem.Name))
                    {
                        installedApplication.ProductName = releaseFeedItem.Name;
                    }
                }

                // Assigned through the indexer, so a later feed item that normalizes to the same
                // code overwrites the earlier one.
                installedAppsMap[upgradeCode] = installedApplication;
            }

            // Setup products are detected separately. The uninstall registry key named by the
            // entry's Notes value must exist with a DisplayName value before the installer is
            // queried by the setup's upgrade code.
            var registryService = DependencyInjector.GetService<IRegistryService>();
            foreach (var setupRelease in ProductFamily.ReleasedSetupLfProducts)
            {
                if (string.IsNullOrEmpty(setupRelease.ProductId))
                {
                    continue;
                }

                var getResult = registryService.GetRegistryValue(
                    RegistryHive.LocalMachine,
                    RegistryView.Default,
                    $"SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\{setupRelease.Notes}",
                    "DisplayName");
                InstalledApplication installedApplication = null;
                if (getResult.DoesKeyExist && getResult.HasValue)
                {
                    installedApplication = GetInstalledApplicationFromWix(setupRelease.UpgradeCode);
                    if (installedApplication != null)
                    {
                        // A detected setup is always reported as machine-wide and as requiring
                        // elevation, and it carries the configured product name.
                        installedApplication.ProductId = setupRelease.ProductId;
                        installedApplication.IsMachineContext = true;
                        installedApplication.RequiresElevation = true;
                        // Override ProductName for consistency
                        installedApplication.ProductName = setupRelease.ProductName;
                        if (!string.IsNullOrEmpty(setupRelease.MSIUpgradeCode))
                        {
                            // The setup's MSI code is used as stored, without normalization. When
                            // that MSI is found, its version replaces the version from the setup
                            // record.
                            installedApplication.MSIUpgradeCode = setupRelease.MSIUpgradeCode;
                            var msiInstalledApplication = GetInstalledApplicationFromWix(setupRelease.MSIUpgradeCode);
                            if (msiInstalledApplication != null)
                            {
                                installedApplication.Version = msiInstalledApplication.Version;
                            }
                        }
                    }
                }

                // A detected setup overwrites whatever the feed pass stored under its code. An
                // undetected setup only adds a null placeholder, so it never erases an
                // installation found earlier.
                if (installedApplication != null)
                {
                    installedAppsMap[setupRelease.UpgradeCode] = installedApplication;
                }
                else if (!installedAppsMap.ContainsKey(setupRelease.UpgradeCode))
                {
                    installedAppsMap[setupRelease.UpgradeCode] = installedApplication;
                }
            }

            return installedAppsMap;
        }

        /// <summary>
        /// Returns the record when at least one installed feature is not excluded, and null
        /// otherwise. With excluded {A}: installed {A} gives null, installed {A, B} keeps the
        /// record, and a null feature list gives null.
        /// </summary>
        private InstalledApplication CheckInstalledFeaturesNotAllExcluded(ProductFamily product,InstalledApplication installedApplication)
        {
            var excludedFeatures = product.ExcludedFeatures;
            var InstalledFeatures = installedApplication.Features;
            bool toShowThisProduct = InstalledFeatures?.Any(item => !excludedFeatures.Contains(item)) == true;
            if (toShowThisProduct)
            {
                return installedApplication;
            }
            else
            {
                return null;
            }
        }
        /// <summary>
        /// Looks for an installation under the legacy product's codes and returns it only if it has
        /// at least one legacy feature; otherwise it returns the record passed in, which is null at
        /// the only call site. A returned legacy record keeps the legacy upgrade code, but the
        /// caller then stores it under the current product's code and ID.
        /// </summary>
        private InstalledApplication CheckLegacyInstalledApplication(ProductFamily product, InstalledApplication installedApplication, string normalizedUpgradeCode)
        {
            var legacyProduct = product.LegacyProduct;
            // Without a legacy product ID and upgrade code there is nothing to look up.
            if (legacyProduct != null && !string.IsNullOrEmpty(legacyProduct.ProductId) && !string.IsNullOrEmpty(legacyProduct.UpgradeCode))
            {
                if (legacyProduct.LegacyFeatures?.Count > 0)
                {
                    // The legacy primary code is used as stored, while the legacy MSI code is
                    // normalized first.
                    var installedLegacyApplication = GetInstalledApplicationFromWix(legacyProduct.UpgradeCode);
                    // If legacyProduct.MSIUpgradeCode is present, use that to see if we have that installed
                    if (!string.IsNullOrEmpty(legacyProduct.MSIUpgradeCode))
                    {
                        var msiUpgradeCode = NormalizeUpgradeCode(legacyProduct.MSIUpgradeCode, legacyProduct.ProductName);
                        var msiInstalledApplication = GetInstalledApplicationFromWix(msiUpgradeCode);
                        if (msiInstalledApplication != null)
                        {
                            // If unrelated app has been uninstalled but MSI has been installed, create an installed application reporing the MSI
                            if (installedLegacyApplication == null)
                            {
                                msiInstalledApplication.UpgradeCode = legacyProduct.UpgradeCode;
                                msiInstalledApplication.MSIUpgradeCode = msiUpgradeCode;
                                installedLegacyApplication = msiInstalledApplication;
                            }
                            else
                            {
                                installedLegacyApplication.ProductName = msiInstalledApplication.ProductName;
                                installedLegacyApplication.MSIUpgradeCode = msiUpgradeCode;
                                // Merging the two feature lists lets a legacy feature found in
                                // either installation qualify the record in the check below.
                                installedLegacyApplication.Features = installedLegacyApplication.Features.Concat(msiInstalledApplication.Features).ToList();
                                installedLegacyApplication.Version = msiInstalledApplication.Version;
                            }
                        }
                        else if (installedLegacyApplication != null)
                        {
                            installedLegacyApplication.MSIUpgradeCode = msiUpgradeCode;
                        }
                    }

                    // With legacy features {X}, an installation with features {X, Y} is returned,
                    // while one with only {Y} is ignored.
                    if (installedLegacyApplication != null && installedLegacyApplication.Features?.Any(item => legacyProduct.LegacyFeatures.Contains(item)) == true)
                    {
                        return installedLegacyApplication;
                    }
                }
            }
            return installedApplication;
        }

        /// <summary>
        /// Both local fallback modes return no packages, so only installed products can appear in
        /// the result. Online mode asks the Support Site. Offline mode builds packages from the
        /// custom release feed, carrying only version, ID and name, so no activation keys come from
        /// that source.
        /// </summary>
        private async Task<IEnumerable<SupportSiteApplicationPackageInfo>> GetEligibleApplications(FallbackLoadApplications fallback)
        {
            if (fallback == FallbackLoadApplications.SupportSiteApiLocal || fallback == FallbackLoadApplications.AllLocal)
            {
                return new List<SupportSiteApplicationPackageInfo>();
            }

            // Offline mode is read from the API key service on each call.
            if (DependencyInjector.GetService<IAPIKeyService>().IsOfflineMode() == false)
            {
                var response = await httpService.GetAsync("installer/eligible-products");
                if (!response.IsSuccessStatusCode)
                {
                    // A non-success status is logged with the response and turned into an
                    // exception, which LoadApplications wraps again.
                    logger.LogError(response, "Failed to retrieve the list of eligible applications from the Support Site.");
                    throw new InvalidOperationException(Errors.ApplicationsList_FailedToGetEligibleApplications);
                }

                try
                {
                    // Json.NET maps the response body onto package objects. A parse error is
                    // logged and rethrown with the original exception attached as the inner
                    // exception.
                    return JsonConvert.DeserializeObject<List<SupportSiteApplicationPackageInfo>>(await response.Content.ReadAsStringAsync());
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Failed to deserialize the list of eligible applications provided by the Support Site.");
                    throw new InvalidOperationException(Errors.ApplicationsList_FailedToDeserializeEligibleApplications, ex);
                }
            }
            else
            {
                return (await DependencyInjector.GetService<ICustomReleaseFeedService>().GetPackages()).Select(x => new SupportSiteApplicationPackageInfo()
                {
                    Version = x.Version,
                    ProductId = x.ProductId,
                    ProductName = x.ProductName
                });
            }
        }

        /// <summary>
        /// Starts from the built-in definitions: non-hidden released products keyed by ID, where a
        /// duplicate ID would make ToDictionary throw, then setup products whose ID is not already
        /// present. The remote feed is merged in only when online and the mode is not AllLocal, so
        /// SupportSiteApiLocal still reads it.
        /// </summary>
        private async Task<IReadOnlyDictionary<string, ReleaseFeedItem>> GetReleaseFeedListing(FallbackLoadApplications fallback)
        {
            var apiKeyService = DependencyInjector.GetService<IAPIKeyService>();
            var allItems = ProductFamily.ReleasedProducts
                .Where(x => !x.Hidden)
                .Select(x => new ReleaseFeedItem()
                {
                    Id = x.ProductId,
                    UpgradeCode = x.UpgradeCode,
                    RequiresElevation = x.RequireElevation.GetValueOrDefault(true),
                    Name = x.ProductName
                })
                .ToDictionary(p => p.Id);
            foreach(var item in ProductFamily.ReleasedSetupLfProducts.Where(r=>!string.IsNullOrEmpty(r.ProductId)))
            {
                if (!allItems.ContainsKey(item.ProductId))
                {
                    allItems.Add(item.ProductId, new ReleaseFeedItem()
                    {
                        Id = item.ProductId,
                        UpgradeCode = item.UpgradeCode,
                        MSIUpgradeCode = item.MSIUpgradeCode,
                        RequiresElevation = item.RequireElevation.GetValueOrDefault(true),
                        Name = item.ProductName
                    });
                }
            }
            if (apiKeyService.IsOfflineMode() == false && fallback != FallbackLoadApplications.AllLocal)
            {
                var releaseFeedUri = GetReleaseFeedUri();
                try
                {
                    logger.LogMessage($"Fetching release feed from '{releaseFeedUri}'.");

                    using (var httpClient = new HttpClient())
                    {
                        // This request goes through a plain HttpClient rather than the Support
                        // Site HTTP service used for eligible packages.
                        var releaseFeedResponse = await httpClient.GetAsync(releaseFeedUri);
                        if (!releaseFeedResponse.IsSuccessStatusCode)
                        {
                            // Thrown inside the try block, so it is logged and rethrown below as
                            // the fixed release-list error.
                            throw new Exception($"The HTTP request returned with HTTP {releaseFeedResponse.StatusCode}");
                        }

                        var releaseFeedBinary = await releaseFeedResponse.Content.ReadAsByteArrayAsync();

                        // The body is decoded with Encoding.Default before Json.NET parses it into
                        // feed items.
                        foreach (var apiSourceItem in JsonConvert.DeserializeObject<List<ReleaseFeedItem>>(System.Text.Encoding.Default.GetString(releaseFeedBinary)))
                        {
                            // For known IDs, the feed supplies version, release date, description,
                            // KbUrl and the elevation flag, but a built-in name wins and the
                            // built-in upgrade codes are kept. Unknown IDs are added whole,
                            // upgrade codes included.
                            if (allItems.TryGetValue(apiSourceItem.Id, out var foundItem))
                            {
                                if (string.IsNullOrEmpty(foundItem.Name))
                                {
                                    foundItem.Name = apiSourceItem.Name;
                                }
                                foundItem.Version = apiSourceItem.Version;
                                foundItem.ReleaseDate = apiSourceItem.ReleaseDate;
                                foundItem.Description = apiSourceItem.Description;
                                // Allow release feed as the sole source of whether or not products require elevation to install
                                foundItem.RequiresElevation = apiSourceItem.RequiresElevation;
                                foundItem.KbUrl = apiSourceItem.KbUrl;
                            }
                            else
                            {
                                allItems.Add(apiSourceItem.Id, apiSourceItem);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, $"Failed to get the list of application releases from the release feed ({releaseFeedUri}) because: {ex.Message}");
                    // The original exception is only logged, not attached, so callers see just the
                    // fixed message.
                    throw new InvalidOperationException(Errors.ApplicationsList_FailedToGetReleases);
                }
            }

            return allItems.AsReadOnly();
        }

        /// <summary>
        /// Returns the first related installation, or null when there is none. Several
        /// installations under one upgrade code are logged as a warning, and all but the first are
        /// ignored.
        /// </summary>
        private InstalledApplication GetInstalledApplicationFromWix(string upgradeCode)
        {
            var installedApps = GetInstalledApplicationsFromWix(upgradeCode);
            if (installedApps.Count() == 0)
            {
                return null;
            }
            if (installedApps.Count() > 1)
            {
                logger.LogWarning($"Detected multiple installations of upgrade code '{upgradeCode}'.");
            }
            return installedApps.First();
        }

        private IEnumerable<InstalledApplication> GetInstalledApplicationsFromWix(string upgradeCode)
        {
            // Simulated mode reads installed records from a JSON file on every call and filters
            // them by upgrade code, ignoring case, instead of querying Windows Installer.
            if (DependencyInjector.GetService<ICommandLineOptions>().UseSimulatedInstalledApps)
            {
                return JsonConvert.DeserializeObject<List<InstalledApplication>>
                    (File.ReadAllText(PathConstants.LocalInstalledApplicationsFile))
                    .Where(o => string.Compare(o.UpgradeCode, upgradeCode, ignoreCase: true) == 0).ToList();
            }
            else
            {
                var installedApps = new List<InstalledApplication>();
                foreach (var product in ProductInstallation.GetRelatedProducts(upgradeCode))
                {
                    try
                    {
                        // Only features in the Local, Source or Default install states count as
                        // installed. Absent and advertised features are left out of the list used
                        // by the excluded-feature and legacy-feature checks.
                        installedApps.Add(new InstalledApplication
                        {
                            IsMachineContext = product.Context.HasFlag(UserContexts.Machine),
                            ProductCode = product.ProductCode,
                            ProductName = product.ProductName,
                            RequiresElevation = product.IsElevated,
                            UpgradeCode = upgradeCode,
                            Version = product.ProductVersion,
                            Features = product.Features?.Where(x =>
                                x.State == InstallState.Local ||
                                x.State == InstallState.Source ||
                                x.State == InstallState.Default
                            )?.Select(x => x.FeatureName)?.ToList()
                        });
                    }
                    catch (Exception ex)
                    {
                        // A product whose properties cannot be read is logged and skipped, so the
                        // other related products are still returned.
                        logger.LogError(ex, $"Failed to get installed application of upgrade code {upgradeCode}");
                    }
                }
                return installedApps;
            }
        }

        /// <summary>
        /// A registry value named releaseFeedUrl takes precedence. Otherwise the command-line
        /// execution context selects the address, with Prod and OldProd sharing one, and any other
        /// context gives null.
        /// </summary>
        private string GetReleaseFeedUri()
        {
            // A setting may point the release feed at another host (e.g. a stand-in on this machine).
            var releaseFeedUrl = DependencyInjector.GetService<IRegistryService>().GetRegistryValue("releaseFeedUrl", out _);
            if (!string.IsNullOrEmpty(releaseFeedUrl))
            {
                return releaseFeedUrl;
            }

            var cliOptions = DependencyInjector.GetService<ICommandLineOptions>();
            switch (cliOptions.ReleaseFeedExecutionContext)
            {
                case ExecutionContext.Prod:
                case ExecutionContext.OldProd:
                    return "https://release-feed.example/releasefeed.json";
                case ExecutionContext.Staging:
                    return "https://release-feed-sandbox.example/releasefeed.json";
                case ExecutionContext.Dev:
                    return "https://release-feed-local.example/releasefeed.json";
                case ExecutionContext.Test:
                    return "https://release-feed-test.example/releasefeed.json";
                default:
                    return null;
            }
        }


        /// <summary>
        /// Scans installed applications once for all paths and returns one entry per path, in input
        /// order. An entry is null where the name cannot be parsed or the product is unknown, so
        /// results line up with the input by index.
        /// </summary>
        public async Task<IEnumerable<IApplicationItem>> CreateItemsForLocalPackage(IEnumerable<string> packagePaths)
        {
            // Add to installed app lists so that we can determine installed version in case a previous version is already installed
            var (_, installedApps) = await CalculatedAvailableAndInstalledApplications(FallbackLoadApplications.AllLocal);
            var applications = new List<IApplicationItem>();
            foreach (var packagePath in packagePaths)
            {
                // A file whose name is missing the product ID will fail
                if (TryParsePackageName(packagePath, out var productId, out var availableVersion))
                {
                    applications.Add(CreateItemForLocalPackageInternal(packagePath, productId, availableVersion,
                        installedApps.Select(x => x.InstalledApplication)));
                }
                else
                {
                    applications.Add(null);
                }
            }
            return applications;
        }

       

        /// <summary>
        /// This mapping defines the contingency/dependence relationships between a top-level, installable products and others
        /// that require them. The logic should be this:
        ///
        /// A. If the key is missing (e.g. user attempts to install a version of a product which didn't have this
        ///    functionality defined), then log what the missing produce ID is and assume it will have no contingency
        ///    requirements.
        ///
        /// B. If the value of the mapping is "null," then the key is not a product that has a separate installer.
        ///
        /// C. Otherwise the key is a top-level product with a valid contingency graph.
        ///
        /// A flat array contains all top-level applications that are marked as "install contingent" on the Support Site.
        /// </summary>
        public static IDictionary<string, IProductContingencyInfo> ContingencyGraph
        {
            // Built on first access and cached in the static field. Every entry shown is top-level
            // and none has a null value. Entries without Contingencies leave that property at its
            // default, and within each Suite value the OrderInSuite numbers are distinct.
            get
            {
                if (contingencies == null)
                {
                    var map = new Dictionary<string, IProductContingencyInfo>();

                    // Keys use the default case-sensitive comparer, so product IDs must match
                    // exactly, and Add throws if a key is added twice.
                    map.Add("AdminHub", new ProductContingencyInfo() { IsTopLevel = true, Suite = "AdminHub", OrderInSuite = 1 });
                    map.Add("AdminHubSetup", new ProductContingencyInfo() { IsTopLevel = true, Suite = "AdminHub", OrderInSuite = 2 });
                    map.Add("AdminHubAgent", new ProductContingencyInfo() { IsTopLevel = true, Suite = "AdminHubAgent", OrderInSuite = 1 });
                    map.Add("AdminHubAgentSetup", new ProductContingencyInfo() { IsTopLevel = true, Suite = "AdminHubAgent", OrderInSuite = 2 });
                    map.Add("AssessmentTool", new ProductContingencyInfo() { IsTopLevel = true, Suite = "AssessmentTool", OrderInSuite = 1 });
                    map.Add("DirectoryService", new ProductContingencyInfo() { IsTopLevel = true, Contingencies = new string[] { "WebSts", "LfdsSts", "AdminHubAgent", "AdminHubAgentSetup" }, Suite = "DirectoryService", OrderInSuite = 1 });
                    map.Add("DirectoryServiceSetup", new ProductContingencyInfo() { IsTopLevel = true, Contingencies = new string[] { "WebSts", "LfdsSts", "AdminHubAgent", "AdminHubAgentSetup" }, Suite = "DirectoryService", OrderInSuite = 2 });
                    map.Add("WebSts", new ProductContingencyInfo() { IsTopLevel = true, Suite = "WebSts", OrderInSuite = 3 });
                    map.Add("LfdsSts", new ProductContingencyInfo() { IsTopLevel = true, Suite = "LfdsSts", OrderInSuite = 4 });
                    map.Add("LfdsScim", new ProductContingencyInfo() { IsTopLevel = true, Suite = "LfdsScim", OrderInSuite = 5 });
                    map.Add("FormsSetup", new ProductContingencyInfo() { IsTopLevel = true, Contingencies = new string[] { "AdminHubAgent", "AdminHubAgentSetup" }, Suite = "Forms", OrderInSuite = 1, NumericProductIds = new List<int> { 56, 58 } });
                    map.Add("FormsNotificationService", new ProductContingencyInfo() { IsTopLevel = true, Suite = "Forms", OrderInSuite = 2, NumericProductIds = new List<int> { 56, 58 } });
                    map.Add("FormsRoutingService", new ProductContingencyInfo() { IsTopLevel = true, Contingencies = new string[] { "FormsNotificationService", "FormsWebFiles" }, Suite = "Forms", OrderInSuite = 3, NumericProductIds = new List<int> { 56, 58 } });
                    map.Add("FormsWebFiles", new ProductContingencyInfo() { IsTopLevel = true, Suite = "Forms", OrderInSuite = 4, NumericProductIds = new List<int> { 56, 58 } });
                    map.Add("ImportAgent", new ProductContingencyInfo() { IsTopLevel = true, OrderInSuite = 1, Contingencies = new string[] { "OCR" }, Suite = "ImportAgent", NumericProductIds = new List<int> { 25 } });
                    map.Add("RepositoryServer", new ProductContingencyInfo() { IsTopLevel = true, Contingencies = new string[] { "LfsAdminTool", "RepositoryAdmin", "FullTextSearch", "LfAIService" }, Suite = "RepositoryServer", OrderInSuite = 1, NumericProductIds = new List<int> { 74, 73, 72, 71 } });
                    map.Add("FullTextSearch", new ProductContingencyInfo() { IsTopLevel = true, Contingencies = new string[] { "AdminHubAgent", "AdminHubAgentSetup" }, Suite = "FullTextSearch", OrderInSuite = 2 });
                    map.Add("RepositoryAdmin", new ProductContingencyInfo() { IsTopLevel = true, Suite = "RepositoryAdmin", OrderInSuite = 3 });
                    map.Add("LfsAdminTool", new ProductContingencyInfo() { IsTopLevel = true, Suite = "LfsAdminTool", OrderInSuite = 4 });
                    map.Add("RepositoryWebClient", new ProductContingencyInfo() { IsTopLevel = true, Contingencies = new string[] { "AdminHubAgent", "AdminHubAgentSetup", "DocumentPreviewService" }, Suite = "RepositoryWebClient", OrderInSuite = 1, NumericProductIds = new List<int> { 30 } });
                    map.Add("RepositoryWebClientSetup", new ProductContingencyInfo() { IsTopLevel = true, Contingencies = new string[] { "AdminHubAgent", "AdminHubAgentSetup", "DocumentPreviewService" }, Suite = "RepositoryWebClient", OrderInSuite = 2, NumericProductIds = new List<int> { 30 } });
                    map.Add("DocumentPreviewService", new ProductContingencyInfo() { IsTopLevel = true, Suite = "DocumentPreviewService", OrderInSuite = 3 });
                    map.Add("WindowsClient", new ProductContingencyInfo() { IsTopLevel = true, Contingencies = new string[] { "WebToolsAgent", "ScanningSetup", "OfficePluginSetup", "Snapshot", "OCR" }, Suite = "WindowsClient", OrderInSuite = 1 });
                    map.Add("Snapshot", new ProductContingencyInfo() { IsTopLevel = true, Contingencies = new string[] { "WebToolsAgent", "OCR" }, Suite = "Snapshot", OrderInSuite = 2 });
                    map.Add("SnapshotSharedPrinter", new ProductContingencyInfo() { IsTopLevel = true, Contingencies = new string[] { "WebToolsAgent", "OCR" }, Suite = "SnapshotSharedPrinter", OrderInSuite = 3 });
                    map.Add("ScanningSetup", new ProductContingencyInfo() { IsTopLevel = true, Contingencies = new string[] { "WebToolsAgent", "OCR" }, Suite = "ScanningSetup", OrderInSuite = 4 });
                    map.Add("OfficePluginSetup", new ProductContingencyInfo() { IsTopLevel = true, Contingencies = new string[] { "WebToolsAgent" }, Suite = "OfficePluginSetup", OrderInSuite = 5 });
                    map.Add("WebToolsAgent", new ProductContingencyInfo() { IsTopLevel = true, Suite = "WebToolsAgent", OrderInSuite = 6 });
                    map.Add("OCR", new ProductContingencyInfo() { IsTopLevel = true, Suite = "OCR", OrderInSuite = 6 });
                    map.Add("WorkflowServer", new ProductContingencyInfo() { IsTopLevel = true, Contingencies = new string[] { "WorkflowDesigner", "AdminHubAgent", "AdminHubAgentSetup" }, Suite = "WorkflowServer", OrderInSuite = 1 });
                    map.Add("WorkflowDesigner", new ProductContingencyInfo() { IsTopLevel = true, Suite = "WorkflowDesigner", OrderInSuite = 2 });
                    map.Add("LfInstallerConfigUtility", new ProductContingencyInfo() { IsTopLevel = true, Suite = "LfInstallerConfigUtility", OrderInSuite = 1 });
                    map.Add("LfAIService", new ProductContingencyInfo() { IsTopLevel = true, Suite = "LfAIService", OrderInSuite = 1 });
                    map.Add("DCC", new ProductContingencyInfo() { IsTopLevel = true, Contingencies = new string[] { "OCR" }, Suite = "DCC", OrderInSuite = 1, NumericProductIds = new List<int> { 62 } });
                    map.Add("AuditTrail", new ProductContingencyInfo() { IsTopLevel = true, Suite = "AuditTrail", OrderInSuite = 1, Contingencies = new string[] { "FullTextSearch" } });
                    map.Add("QuickFields", new ProductContingencyInfo() { IsTopLevel = true, Contingencies = new string[] { "WebToolsAgent", "OCR" }, Suite = "QuickFields", OrderInSuite = 1, NumericProductIds = new List<int> { 26 } });
                    map.Add("ObnevioAPIServer", new ProductContingencyInfo() { IsTopLevel = true, Suite = "ObnevioAPIServer", OrderInSuite = 1 });
                    map.Add("LFConnector", new ProductContingencyInfo() { IsTopLevel = true, Contingencies = new string[] { "WebToolsAgent" }, Suite = "LFConnector", OrderInSuite = 1, NumericProductIds = new List<int> { 75 } });
                    map.Add("WebImportServices", new ProductContingencyInfo() { IsTopLevel = true, Suite = "WebImportServices", OrderInSuite = 1 });
                    contingencies = map;
                }

                return contingencies;
            }
        }

        /// <summary>
        /// Pairs an eligible package with its installed record, if any, plus details from the feed.
        /// A null InstalledApplication marks the entry as available.
        /// </summary>
        private class DistributionPortalApplicationPackageInfo
        {
            public SupportSiteApplicationPackageInfo Package { get; set; }
            public InstalledApplication InstalledApplication { get; set; }
            public bool RequiresElevation { get; set; }
            public string Description { get; set; }
            public string UpgradeCode { get; set; }
            public string MSIUpgradeCode { get; set; }
            public string KbUrl { get; set; }
            /// <summary>
            /// Get-only and created together with the object, so keys from several packages that
            /// share an upgrade code can be appended without null checks.
            /// </summary>
            public List<ActivationKey> ActivationKeys { get; } = new List<ActivationKey>();
        }

        /// <summary>
        /// One release-feed entry, as deserialized by Json.NET or built from the built-in product
        /// lists. Version, ReleaseDate, Description and KbUrl are filled only from the remote feed.
        /// </summary>
        private class ReleaseFeedItem
        {
            public string Id { get; set; }
            public string Name { get; set; }
            public Version Version { get; set; }
            public DateTime ReleaseDate { get; set; }
            public string UpgradeCode { get; set; }
            public bool RequiresElevation { get; set; }
            public string KbUrl { get; set; }
            public string Description { get; set; }
            public string MSIUpgradeCode { get; set; }
        }
    }
}
