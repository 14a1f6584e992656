/*
 * Declares a callback that takes a package and its candidate activation keys and returns a key
 * string.
 */
using System.Collections.Generic;

namespace RalsaVia.Abstraction
{
	public delegate string ActivationKeyAmbiguityResolver(ISupportSiteApplicationPackageInfo packageInfo, IReadOnlyCollection<ActivationKey> activationKeys);
}
