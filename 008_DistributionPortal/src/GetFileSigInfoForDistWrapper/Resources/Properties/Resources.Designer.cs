namespace DistributionPortal
{
    internal class Errors
    {
        private static string FormatWithErrorCode(string errorMessage, ErrorCode errorCode)
        {
            return errorMessage + " [INST-" + ((int)errorCode).ToString("D4") + "]";
        }
        
        public static string ApplicationError_InvalidCommandLineParameters { get { return FormatWithErrorCode(Properties.Resources.ApplicationError_InvalidCommandLineParameters, ErrorCode.ApplicationError_InvalidCommandLineParameters); } }
        public static string ChecksumCalculationFailed { get { return FormatWithErrorCode(Properties.Resources.ChecksumCalculationFailed, ErrorCode.ChecksumCalculationFailed); } }
        public static string CommandLineParameterError_MultipleModes { get { return FormatWithErrorCode(Properties.Resources.CommandLineParameterError_MultipleModes, ErrorCode.CommandLineParameterError_MultipleModes); } }
        public static string Logger_CannotCreateLogsFolder { get { return FormatWithErrorCode(Properties.Resources.Logger_CannotCreateLogsFolder, ErrorCode.Logger_CannotCreateLogsFolder); } }
        public static string Logger_LogFileWriteError { get { return FormatWithErrorCode(Properties.Resources.Logger_LogFileWriteError, ErrorCode.Logger_LogFileWriteError); } }
        public static string NoPlugin { get { return FormatWithErrorCode(Properties.Resources.NoPlugin, ErrorCode.NoPlugin); } }
        public static string UpdatingPluginFailed { get { return FormatWithErrorCode(Properties.Resources.UpdatingPluginFailed, ErrorCode.UpdatingPluginFailed); } }
    }
}
