using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace RalsaVia.Abstraction
{
	/// <summary>
	/// An application that is known to the current installer instance, which may not be installed.  Each instance of IApplicationItem represents a single product, but one product could have multiple available installers, e.g. for offline installation on different operating systems, languages, or other parameters.
	/// </summary>
	public interface IApplicationItem
	{
		/// <summary>
		/// Browsable(false) hides a member from property grids and designers; only unmarked members
		/// are shown.
		/// </summary>
		[Browsable(false)]
		string ProductID { get; }

		string ApplicationName { get; }

		string ApplicationDescription { get; }

		[Browsable(false)]
		Version InstalledVersion { get; }

		string InstalledVersionDisplay { get; }

		[Browsable(false)]
		Version AvailableVersion { get; }

		string AvailableVersionDisplay { get; }

		string ReleaseNotes { get; }
		[Browsable(false)]
		string ReleaseNotesURI { get; }

		/// <summary>
		/// IsSelected and SelectedDueToContingency are settable; every other member is read-only.
		/// </summary>
		bool IsSelected { get; set; }

		[Browsable(false)]
		bool SelectedDueToContingency { get; set; }

		[Browsable(false)]
		string UpgradeCode { get; }

		[Browsable(false)]
		bool RequiresElevation { get; }

		[Browsable(false)]
		string Checksum { get; }

		[Browsable(false)]
		bool IsMachineContext { get; }

		/// <summary>
		/// An item can carry several keys, which is why ActivationKeyAmbiguityResolver exists.
		/// </summary>
		[Browsable(false)]
		IReadOnlyCollection<ActivationKey> ActivationKeys { get; }

		string PackagePath { get; }

		[Browsable(false)]
		IInstalledApplication InstalledApplication { get; }
	}
}
