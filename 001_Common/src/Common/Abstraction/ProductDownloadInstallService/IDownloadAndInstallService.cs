using System;
using System.Collections.Generic;
using System.Linq;

namespace RalsaVia.Abstraction
{
	/// <summary>
	/// A service that handles the download and installation of multiple applications configured using instances of IApplicationItem, in the order provided by the user.
	/// </summary>
	public interface IDownloadAndInstallService
	{
		/// <summary>
		/// A new log message has been issued; during the UI's lifetime this could be fired multiple times, but each event would be triggered with respect to a different instance of InstallationInstance.ID.
		/// </summary>
		event EventHandler<InstallationInstanceNewMessageEventArgs> NewMessage;

		/// <summary>
		/// An InstallationInstanceItem has changed its ActionStatus or ActionStatusDetail value.
		/// </summary>
		event EventHandler<InstallationInstanceItemChangedEventArgs> ItemChanged;

		/// <summary>
		/// If an installation instance is actively running, returns data indicating which applications the UI thinks the service is working to download or install.
		/// 
		/// If not, this returns null.
		/// </summary>
		/// <returns></returns>
		InstallationInstance GetInstance();

		/// <summary>
		/// Sets up the IDownloadAndInstallService to handle processing the provided applications.
		/// 
		/// This does not actually cause anything to start downloading or installing, just sets up the instance context that other methods would access via GetInstance.
		/// </summary>
		/// <param name="id">A GUID that the UI wants to use to identify this particular installation instance; if the UI is trying to call this method when one is already active, the existing instance is canceled and replaced with a new instance that uses the provided GUID.</param>
		/// <param name="installActions">Indicates what kind of operation is being performed for the instance, e.g. installation of the provided products or just downloading them.</param>
		/// <param name="selectedApplications">Indicates which products were selected by the user for this action.  Doesn't necessarily have to match the list of products that are on the list that are causing the GetInstance method to return non-null values.</param>
		/// <returns></returns>
		InstallationInstance CreateInstance(Guid id, IEnumerable<InstallationAction> installActions, IEnumerable<IApplicationItem> selectedApplications);

		/// <summary>
		/// Cancels the UI's current instance of the download-and-install process, which prevents the IDownloadAndInstallService from starting any new downloads, or moving to the next application to work on, but allows currently-active downloads/installations to finish.
		/// </summary>
		/// <param name="id"></param>
		void CancelInstance(Guid id, List<Guid> items = null);

		/// <summary>
		/// Attempts to reopen the given install instance if pre-requisites weren't met for an earlier kickoff of the process.
		/// </summary>
		/// <param name="id"></param>
		/// <param name="options"></param>
		/// <returns></returns>
		InstallationInstance ContinueInstance(Guid id, InstanceCreationOptions options);

		/// <summary>
		/// Ends the given instance of the installation; cancels it and deletes the instance data.
		/// </summary>
		/// <param name="id"></param>
		void DeleteInstance(Guid id);
	}
}
