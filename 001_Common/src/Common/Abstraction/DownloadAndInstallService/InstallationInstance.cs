using System;
using System.Collections.Generic;
using System.Linq;

namespace RalsaVia.Abstraction
{
	/// <summary>
	/// Data object used by IDownloadAndInstallService to track a single run of the installation process, which may include many applications being downloaded, extracted, and installed.
	/// </summary>
	[Serializable]
	public class InstallationInstance
	{
		public Guid ID { get; set; }

		/// <summary>
		/// How the installation handled providing licenses for newly-installed products.
		/// </summary>
		public LicensingMode LicensingMode { get; set; } = LicensingMode.NotSet;

		public List<InstallationInstanceItem> Items { get; set; }
		public string LogFilesPath { get; set; }

		/// <summary>
		/// IDownloadService and IInstallerService don't have their own concept of the order the user put their selected applications in, so we use this to keep track of it for the whole instance.
		/// </summary>
		public List<string> ProductOrder { get; set; } = new List<string>();

		/// <summary>
		/// Items has no initializer, so this throws if Items was never set. Matching uses ordinal,
		/// case-sensitive string equality. The result is lazy and reflects Items as they are when
		/// it is enumerated.
		/// </summary>
		public IEnumerable<InstallationInstanceItem> GetByUpgradeCode(string upgradeCode)
		{
			return Items.Where(i => i.UpgradeCode == upgradeCode);
		}
	}
}
