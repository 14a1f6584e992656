using System;

namespace RalsaVia.Abstraction
{
	public delegate LicenseReviewReaction LFDSLicenseReviewHandler(ISupportSiteApplicationPackageInfo packageInfo, LicenseBlock license);

	public enum LicenseReviewReaction
	{
		Continue,
		ContinueWithoutLicensing,
		Cancel,
	}
}
