/*
 * Contract for verifying and extracting a package for one instance item from a source path for a
 * given action, with events for extraction start, progress and completion.
 */
using System;
using System.Threading.Tasks;

namespace RalsaVia.Abstraction
{
	public interface IApplicationPackageService
	{
		event EventHandler<ExtractionStartedEventArgs> ExtractionStarted;

		event EventHandler<ExtractionProgressEventArgs> ExtractionProgressChanged;

		event EventHandler<ExtractionCompletedEventArgs> ExtractionCompleted;

		Task VerifyAndExtractPackage(InstallationInstanceItem instanceItem, string source, InstallationAction action);
	}
}
