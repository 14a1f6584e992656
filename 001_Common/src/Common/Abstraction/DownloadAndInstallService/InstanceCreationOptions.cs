using System.Collections.Generic;

namespace RalsaVia.Abstraction
{
	/// <summary>
	/// Data object containing options for why an InstallationInstance is being created, to affect its behavior, e.g. because downloading of different parts of an application package succeeded or failed.
	/// </summary>
	public class InstanceCreationOptions
	{
		/// <summary>
		/// This is empty by default, so no entry is forced to fail unless the caller fills it.
		/// </summary>
		public IEnumerable<string> EntriesToForceFailEnum { get; set; } = new List<string>();

		/// <summary>
		/// A hash map of products, with the regular ProductId as the key, and the desired LocalPackageInfo for the value.  This could be a sort
		/// of msi-handler package, which would also require the inclusion of its corresponding dat file as well.
		/// </summary>
		public Dictionary<string, LocalPackageInfo> PackagePathOverrides { get; set; } = new Dictionary<string, LocalPackageInfo>();

		/// <summary>
		/// It is keyed by ProductId like PackagePathOverrides and holds the dat file that pairs
		/// with a package override.
		/// </summary>
		public Dictionary<string, LocalPackageInfo> DatFilePathOverrides { get; set; } = new Dictionary<string, LocalPackageInfo>();
		/// <summary>
		/// All four flags default to false, and each records one way a download or extraction
		/// ended.
		/// </summary>
		public bool DownloadFailed { get; set; } = false;
		public bool ExtractionFailed { get; set; } = false;
		public bool DownloadCanceled { get; set; } = false;
		public bool ExtractionCanceled { get; set; } = false;
	}
}
