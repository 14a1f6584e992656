/*
 * Describes an application package: product ID and name, version, release date, activation key and
 * checksum.
 */
using System;

namespace RalsaVia.Abstraction
{
	public interface ISupportSiteApplicationPackageInfo
	{
		string ProductId { get; }
		string ProductName { get; }
		Version Version { get; }
		DateTime ReleaseDate { get; }
		string ActivationKey { get; }
		string Checksum { get; }
	}
}
