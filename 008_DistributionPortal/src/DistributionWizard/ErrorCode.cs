namespace DistributionPortal
{
    /// <summary>
    /// Values are set explicitly from 3000, so reordering members keeps their numbers; new codes
    /// need a distinct value.
    /// </summary>
    internal enum ErrorCode
    {
        /// <summary>
        /// The application run error
        /// </summary>
        ApplicationError_InvalidCommandLineParameters = 3000,

        /// <summary>
        /// The checksum calculation failed
        /// </summary>
        ChecksumCalculationFailed = 3001,

        /// <summary>
        /// There are multiple parameters in the command line indicating different modes
        /// </summary>
        CommandLineParameterError_MultipleModes = 3002,

        /// <summary>
        /// There was a problem creating the logs directory
        /// </summary>
        Logger_CannotCreateLogsFolder = 3003,

        /// <summary>
        /// There was a problem logging to the log file
        /// </summary>
        Logger_LogFileWriteError = 3004,

        /// <summary>
        /// There are no plugins in the distribution
        /// </summary>
        NoPlugin = 3005,

        /// <summary>
        /// There was a problem updating the plugin version
        /// </summary>
        UpdatingPluginFailed = 3006
    }
}
