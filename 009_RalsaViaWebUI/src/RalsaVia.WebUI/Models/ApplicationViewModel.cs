/*
 * Flattens an application item into display strings and an update flag for the UI.
 */
using RalsaVia.Abstraction;
using System.Web;

namespace RalsaVia.WebUI.Models
{
	public class ApplicationViewModel
	{
		public string ProductID { get; set; }
		public string ApplicationName { get; set; }
		public string ApplicationDescription { get; set; }
		public string InstalledVersion { get; set; }
		public string AvailableVersion { get; set; }
		public string ReleaseNotes { get; set; }
		public bool UpdateAvailable { get; set; }
		public string PackagePath { get; set; }

		/// <summary>
		/// Missing versions become empty strings. UpdateAvailable needs an available version and
		/// either no installed version or an older one. For example, installed 1.0 and available
		/// 1.2 give true, and no available version always gives false.
		/// </summary>
		public static ApplicationViewModel Create(IApplicationItem x)
		{
			var model = new ApplicationViewModel()
			{
				ProductID = x.ProductID,
				ApplicationName = x.ApplicationName,
				ApplicationDescription = x.ApplicationDescription,
				AvailableVersion = x.AvailableVersion?.ToString() ?? string.Empty,
				InstalledVersion = x.InstalledVersion?.ToString() ?? string.Empty,
				ReleaseNotes = x.ReleaseNotesURI,
				UpdateAvailable = x.AvailableVersion != null && (x.InstalledVersion == null ||
					x.AvailableVersion > x.InstalledVersion),
				PackagePath = x.PackagePath
			};
			return model;
		}
	}
}
