/*
 * Reads and sets the licensing mode and LFDS connection info. Both setters default saveToRegistry
 * to true, and SetConnectionInfo also defaults useSSL to true.
 */
namespace RalsaVia.Abstraction
{
	public interface ILFDSConfigService
	{
		void Reload();

		LicensingMode GetLicensingMode();

		LicensingModeControl GetLicensingModeControl();

		void SetLicensingMode(LicensingMode mode, bool saveToRegistry = true);

		LFDSConnectionInfo GetConnectionInfo();

		void SetConnectionInfo(string server, string database, bool useSSL = true, bool saveToRegistry = true);
	}
}
