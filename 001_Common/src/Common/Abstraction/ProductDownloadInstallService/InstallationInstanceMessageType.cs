/*
 * Message kinds fall into two groups. The InstallLog_ entries trace each stage: initializing,
 * download, extraction, action, completion of all actions and a manual licensing reminder, each
 * with its own failure or cancel kinds. The untagged kinds cover fragment detection, fragment
 * messages, and install and uninstall messages.
 */
namespace RalsaVia.Abstraction
{
	/// <summary>
	/// Types of message that are issued to ILoggerService by the IDownloadAndInstallService.
	/// </summary>
	public enum InstallationInstanceMessageType
	{
		InstallLog_Initializing,
		InstallLog_DownloadStarted,
		InstallLog_DownloadFinished,
		InstallLog_DownloadFailed,
		InstallLog_DownloadCanceled,
		InstallLog_ExtractingStarted,
		InstallLog_ExtractingFailed,
		InstallLog_ActionStarted,
		InstallLog_ActionFinished,
		InstallLog_ActionFailed,
		InstallLog_ActionCanceled,
		InstallLog_ActionSkipped,
		InstallLog_AllActionsComplete,
		InstallLog_ManualLicensingReminder,
		InstallLog_ExtractingCanceled,
		FragmentDetection,
		FragmentMessage,
		InstallMessage,
		UninstallMessage,
	}
}
