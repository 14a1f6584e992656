/*
 * Two callbacks that take a package and its candidate license blocks or license types and return a
 * Guid, or null.
 */
using RalsaVia.Abstraction;
using System;
using System.Collections.Generic;

namespace RalsaVia.Abstraction
{
	public delegate Guid? LicenseAmbiguityResolver(ISupportSiteApplicationPackageInfo packageInfo, IReadOnlyCollection<LicenseBlock> licenses);

	public delegate Guid? LicenseTypeAmbiguityResolver(ISupportSiteApplicationPackageInfo packageInfo, IReadOnlyCollection<LicenseBlock> licenseTypes);
}
