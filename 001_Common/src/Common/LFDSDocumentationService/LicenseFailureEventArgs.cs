/*
 * Callback that, given a package, returns retry, cancel install or continue unlicensed.
 */
namespace RalsaVia.Abstraction
{
	public enum LicensingFailureReaction
	{
		Retry,
		CancelInstall,
		ContinueUnlicensed,
	}

	public delegate LicensingFailureReaction LFDSLicenseFailureHandler(ISupportSiteApplicationPackageInfo packageInfo);
}
