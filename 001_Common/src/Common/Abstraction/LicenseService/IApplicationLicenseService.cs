/*
 * Fetches a license string by activation key, and saves license content given as bytes or as text
 * to a path, returning success.
 */
using System.Threading.Tasks;

namespace RalsaVia.Abstraction
{
	public interface IApplicationLicenseService
	{
		Task<string> GetLicenseUsingActivationKey(string activationKey);

		Task<bool> SaveLicenseToFile(byte[] licenseContent, string path);

		Task<bool> SaveLicenseToFile(string licenseContent, string path);
	}
}
