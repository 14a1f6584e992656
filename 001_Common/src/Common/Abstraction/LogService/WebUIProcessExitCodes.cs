/*
 * Exit codes for the web UI process: 0 and 1 for normal outcomes, and six-digit codes from 100001
 * for failures and a portal restart.
 */
namespace RalsaVia.Abstraction
{
	public static class WebUIProcessExitCodes
	{
		public const int Successful = 0;
		public const int NoInstallsOrUninstalls = 1;

		public const int ErrorReadingDataFile = 100001;
		public const int ErrorDeserializingDataFile = 100002;
		public const int UnexpectedError = 100003;
		public const int PortalRestart = 100005;
	}
}
