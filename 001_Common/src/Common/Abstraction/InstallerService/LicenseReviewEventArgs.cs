/*
 * Defines the data for a license review request. The event args carry the package, a message, the
 * license block, a numeric reason code and a callback that returns a LicenseReviewReaction for
 * that package and license. A handler answers by setting Option to continue, continue without
 * licensing, or cancel.
 */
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

	public class LicenseReviewEventArgs : EventArgs
	{
		public LicenseReviewEventArgs
		(
			ISupportSiteApplicationPackageInfo packageInfo,
			string message,
			LicenseBlock license,
			int reasonCode,
			LFDSLicenseReviewHandler licenseReviewHandlerCallback
		)
		{
			this.PackageInfo = packageInfo;
			this.Message = message;
			this.License = license;
			this.ReasonCode = reasonCode;
			this.LicenseReviewHandlerCallback = licenseReviewHandlerCallback;
		}

		/// <summary>
		/// Starts as Cancel and keeps that value unless a handler assigns a different reaction.
		/// </summary>
		public LicenseReviewReaction Option { get; set; } = LicenseReviewReaction.Cancel;

		public LFDSLicenseReviewHandler LicenseReviewHandlerCallback { get; set; }

		public string Message { get; set; }
		public int ReasonCode { get; set; }

		public LicenseBlock License { get; set; }

		public ISupportSiteApplicationPackageInfo PackageInfo { get; set; }
	}
}
