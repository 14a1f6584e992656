/*
 * Downloads the packages of one instance item into a folder, with or without subfolders, raising
 * start, progress and completion events.
 */
using System;
using System.Threading.Tasks;

namespace RalsaVia.Abstraction
{
	public interface IDownloadService
	{
		event EventHandler<DownloadStartedEventArgs> DownloadStarted;
		event EventHandler<DownloadProgressEventArgs> DownloadProgressChanged;
		event EventHandler<DownloadCompletedEventArgs> DownloadCompleted;

		Task DownloadApplicationPackages(InstallationInstanceItem item, string downloadFolder, bool useSubfolders);
	}
}
