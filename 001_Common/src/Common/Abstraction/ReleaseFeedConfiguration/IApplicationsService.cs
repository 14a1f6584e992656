using System.Collections.Generic;
using System.Threading.Tasks;

namespace RalsaVia.Abstraction
{
	public interface IApplicationsService
	{
		/// <summary>
		/// Loads the list of available applications from the release feed and whichever products are installed.
		/// </summary>
		/// <returns></returns>
		Task LoadApplications(FallbackLoadApplications fallback);

		Task<IEnumerable<IApplicationItem>> GetApplications();

		/// <summary>
		/// Gets the LFDS suite application.
		/// </summary>
		/// <returns></returns>
		Task<IApplicationItem> GetLFDSApplication();

		IEnumerable<ISupportSiteApplicationPackageInfo> GetAvailablePackages();

		IEnumerable<ISupportSiteApplicationPackageInfo> GetInstalledPackages();

		IEnumerable<IInstalledApplication> GetInstalledApplications();

		/// <summary>
		/// Looks up by upgrade code, the same key that InstallationInstance.GetByUpgradeCode
		/// matches on.
		/// </summary>
		IInstalledApplication GetInstalledApplication(string upgradeCode);

		Task<IApplicationItem> CreateItemForLocalPackage(string packagePath);

		/// <summary>
		/// Batch form of CreateItemForLocalPackage for many package paths at once.
		/// </summary>
		Task<IEnumerable<IApplicationItem>> CreateItemsForLocalPackage(IEnumerable<string> packagePaths);

		/// <summary>
		/// Returns the suite and contingency data for one product ID.
		/// </summary>
		IProductContingencyInfo GetContingencyInfo(string productId);
	}
}
