/*
 * Disposable LFDS client contract covering location testing, connection checks and primary-license
 * renewal. It also fetches license bytes by product, app ID and version, lists, registers and
 * types license blocks, and tracks installed product data.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace RalsaVia.Abstraction
{
	public interface ILFDSService : IDisposable
	{
		Task<bool> RenewPrimaryLicense();

		Task<TestResult> TestLocation(string server, string database, bool useSSL = true);

		Task<byte[]> GetLicense(string productId, Guid appId, Version version);

		Task<bool> IsConnected();

		Task<List<LicenseBlock>> GetLicenses(Guid appLimitId);

		Task<LicenseBlock> RegisterLicense(Guid appLimitId);

		Task<List<LicenseBlock>> GetLicenseTypes(string productId, Version version);

		void TrackInstalledProductData(IApplicationItem application, int? productId, string serial);
	}
}
