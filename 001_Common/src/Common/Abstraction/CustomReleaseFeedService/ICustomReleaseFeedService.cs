/*
 * Contract for reloading a custom release feed and looking up local packages, either all of them
 * or one by product ID and version.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace RalsaVia.Abstraction
{
	public interface ICustomReleaseFeedService
	{
		void Reload();

		Task<string> GetPackage(string productId, System.Version version);

		Task<IEnumerable<LocalPackageInfo>> GetPackages();
	}
}
