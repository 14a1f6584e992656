/*
 * Two licensing enums whose zero member means unset: the runtime mode and the config mode.
 */
namespace RalsaVia.Abstraction
{
	public enum LicensingMode
	{
		NotSet = 0,
		UseLFDS,
		UseActivation,
		UseManual,
	}

	public enum ConfigLicensingMode
	{
		None = 0,
		LFDS,
		Key,
		File
	}
}
