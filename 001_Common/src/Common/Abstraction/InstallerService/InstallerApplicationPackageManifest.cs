/*
 * Manifest of an application package: identity, version, installer file, package type and type
 * version, unattended-launch and elevation flags, and enumerations of its prerequisites and
 * preambles.
 */
using System.Collections.Generic;

namespace RalsaVia.Abstraction
{
	public interface IApplicationPackageManifest
	{
		string ID { get; }
		string Name { get; }
		string Version { get; }
		string InstallerFile { get; }
		string PackageType { get; }
		int PackageTypeVersion { get; }
		bool LaunchUnattended { get; }
		bool RequiresElevation { get; }

		IEnumerable<IPrereqManifest> GetPrereqs();

		IEnumerable<IPreamble> GetPreambles();
	}
}
