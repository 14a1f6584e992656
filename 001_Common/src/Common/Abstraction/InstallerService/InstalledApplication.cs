/*
 * Read-only view of an installed product: its identifiers and name, version, install context,
 * elevation requirement and feature list, with the upgrade code and MSI upgrade code kept
 * separate.
 */
using System.Collections.Generic;

namespace RalsaVia.Abstraction
{
	public interface IInstalledApplication
	{
		bool IsMachineContext { get; }
		string ProductId { get; }
		string ProductCode { get; }
		string ProductName { get; }
		string UpgradeCode { get; }

		string MSIUpgradeCode { get; }
		System.Version Version { get; }

		bool RequiresElevation { get; }
		List<string> Features { get; }
	}
}
