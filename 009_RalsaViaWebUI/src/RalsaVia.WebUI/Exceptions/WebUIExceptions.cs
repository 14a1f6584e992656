/*
 * Request-validation exceptions for the web UI, each a thin subclass that fixes a message, status
 * 400 and a data dictionary. Most pass an empty dictionary. Three types also store the offending
 * value under a key (Keyword, Culture, Product) so it travels with the error apart from the
 * message text.
 */
using System.Collections.Generic;

namespace RalsaVia.Exceptions
{
    // The web UI's request errors: InstallerHubException (002) carries the HTTP status ApiControllerBase answers with.

    public class InvalidIncomingRequestException : InstallerHubException
    {
        public InvalidIncomingRequestException()
            : base("The request is invalid.", 400, new Dictionary<string, object>()) { }
    }

    public class InvalidSettingsException : InstallerHubException
    {
        /// <summary>
        /// Both the message and the data carry the keyword, e.g. "Port" gives "The setting Port is
        /// invalid." with data {Keyword: Port}.
        /// </summary>
        public InvalidSettingsException(string keyword)
            : base($"The setting {keyword} is invalid.", 400, new Dictionary<string, object> { { "Keyword", keyword } }) { }
    }

    public class LicensingModeReadonlyException : InstallerHubException
    {
        public LicensingModeReadonlyException()
            : base("The licensing mode is read-only.", 400, new Dictionary<string, object>()) { }
    }

    public class InvalidInstallationActionException : InstallerHubException
    {
        public InvalidInstallationActionException()
            : base("The installation action is invalid.", 400, new Dictionary<string, object>()) { }
    }

    /// <summary>
    /// Used when the log path does not exist, unlike InvalidLogPathException, whose message is for
    /// a path outside the logs folder.
    /// </summary>
    public class LogPathNotExistsException : InstallerHubException
    {
        public LogPathNotExistsException()
            : base("The log path does not exist.", 400, new Dictionary<string, object>()) { }
    }

    public class InvalidLogPathException : InstallerHubException
    {
        public InvalidLogPathException()
            : base("The log path is not inside the logs folder.", 400, new Dictionary<string, object>()) { }
    }

    public class InvalidEndpointTypeException : InstallerHubException
    {
        public InvalidEndpointTypeException()
            : base("The endpoint type is invalid.", 400, new Dictionary<string, object>()) { }
    }

    public class UnsupportedCultureException : InstallerHubException
    {
        /// <summary>
        /// The culture appears in the message and again under the Culture key.
        /// </summary>
        public UnsupportedCultureException(string culture)
            : base($"The culture {culture} is not supported.", 400, new Dictionary<string, object> { { "Culture", culture } }) { }
    }

    public class InvalidCustomInstallLocationException : InstallerHubException
    {
        /// <summary>
        /// Only the product goes into the data; the detail message is embedded only in the message
        /// text.
        /// </summary>
        public InvalidCustomInstallLocationException(string product, string message)
            : base($"The custom install location of {product} is invalid: {message}", 400, new Dictionary<string, object> { { "Product", product } }) { }
    }
}
