/*
 * Guards incoming web request models. Each Validate overload checks one request type and throws a
 * typed exception at the first problem it finds, or returns quietly on success. Checks cover null
 * requests, required strings, enum numbers through ValidateEnum, version strings, and, for log
 * paths, existence plus containment in the logs folder through IsInsideFolder. The order of checks
 * inside an overload decides which exception a caller receives when several faults coexist.
 */
using RalsaVia.Abstraction;
using RalsaVia.Exceptions;
using RalsaVia.WebUI.Models;
using System;
using System.IO;

namespace RalsaVia.WebUI
{
    public class RequestValidator
    {
        public static void Validate(SettingsRequest request)
        {
            if (request == null)
            {
                throw new InvalidIncomingRequestException();
            }

            // An API key is required only when the request is not offline. An offline request with
            // no key passes this step.
            if (!request.Offline && string.IsNullOrEmpty(request.ApiKey))
            {
                throw new InvalidSettingsException("Settings_Keyword_Api_Key");
            }

            // An undefined licensing number throws the licensing-mode exception. For UseLFDS, the
            // server is required before the database, so a request missing both reports the
            // server.
            if (ValidateEnum(request.LicensingMode, out LicensingMode licenseMode))
            {
                if (licenseMode == LicensingMode.UseLFDS)
                {
                    if (string.IsNullOrEmpty(request.LFDSServer))
                    {
                        throw new InvalidSettingsException("Settings_Keyword_LFDS_Server");
                    }

                    if (string.IsNullOrEmpty(request.LFDSDatabase))
                    {
                        throw new InvalidSettingsException("Settings_Keyword_LFDS_Database");
                    }
                }
            }
            else
            {
                throw new InvalidSettingsException("Settings_Keyword_Licensing_Mode");
            }
        }

        public static void Validate(InstallationActionViewModel action)
        {
            if (action == null)
            {
                throw new InvalidIncomingRequestException();
            }

            // An empty product list is rejected the same way as a missing one.
            if (action.Products == null || action.Products.Count == 0)
            {
                throw new InvalidIncomingRequestException();
            }

            foreach (var product in action.Products)
            {
                // Each product's action is cast to its number and must match a named
                // InstallationAction member, so an out-of-range number fails here.
                if (!ValidateEnum((int)product.Action, out InstallationAction installAction))
                {
                    throw new InvalidInstallationActionException();
                }
            }
        }

        public static void Validate(InstanceCreationOptions options)
        {
            if (options == null)
            {
                throw new InvalidIncomingRequestException();
            }
        }

        public static void Validate(ApplicationRegisterRequest request)
        {
            // An empty GUID for ApplicationLimitId counts as missing, just like a blank server or
            // database.
            if (request == null ||
                string.IsNullOrEmpty(request.LFDSServer) ||
                string.IsNullOrEmpty(request.LFDSDatabase) ||
                request.ApplicationLimitId == Guid.Empty)
            {
                throw new InvalidIncomingRequestException();
            }
        }

        public static void Validate(ApplicationConfigRequest request)
        {
            if (request == null)
            {
                throw new InvalidIncomingRequestException();
            }

            foreach(var product in request.Products)
            {
                // The version must parse as System.Version, which needs at least major and minor
                // parts: "1.2" passes, "1" fails.
                if(string.IsNullOrEmpty(product.ProductID) ||
                    string.IsNullOrEmpty(product.Version) ||
                    !Version.TryParse(product.Version, out Version productVersion))
                {
                    throw new InvalidIncomingRequestException();
                }
            }
        }

        public static void Validate(ViewLogRequest request)
        {
            // A null request or blank LogPath passes with no checks. Existence is tested first, so
            // a missing folder outside the logs tree reports LogPathNotExists rather than an
            // invalid path.
            if (request != null && !string.IsNullOrEmpty(request.LogPath))
            {
                if (!Directory.Exists(request.LogPath))
                {
                    throw new LogPathNotExistsException();
                }

                if (!IsInsideFolder(request.LogPath, PathConstants.LogsFolder))
                {
                    throw new InvalidLogPathException();
                }
            }
        }

        public static void Validate(EndpointTestRequest request)
        {
            if(request == null)
            {
                throw new InvalidIncomingRequestException();
            }

            // This uses the same defined-member test as the licensing and action checks.
            if(!ValidateEnum((int)request.Type, out EndpointType type))
            {
                throw new InvalidEndpointTypeException();
            }
        }

        public static void Validate(LFDSServerRequest request)
        {
            if (request == null || string.IsNullOrEmpty(request.Server) || string.IsNullOrEmpty(request.Database))
            {
                throw new InvalidIncomingRequestException();
            }
        }

        public static void Validate(CultureRequest request)
        {
            if (request == null || string.IsNullOrEmpty(request.Culture))
            {
                throw new InvalidIncomingRequestException();
            }

            // Validate culture from request is supported.
            if (!CultureConstants.SupportedCultures.TryGetValue(request.Culture.Trim(), out CultureModel cultureInfo))
            {
                // The lookup uses the trimmed culture, but the exception carries the request's
                // original, untrimmed text.
                throw new UnsupportedCultureException(request.Culture);
            }
        }

        /// <summary>
        /// Both paths are made absolute and their trailing separators trimmed. The folder itself
        /// then matches, and a child must continue with a separator. Example: a base of C:\Logs
        /// accepts C:\Logs and C:\Logs\a but rejects C:\LogsOld. An empty base means the current
        /// directory, and case is ignored.
        /// </summary>
        private static bool IsInsideFolder(string path, string baseFolder)
        {
            var basePath = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var fullPath = Path.GetFullPath(path)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

            return string.Equals(fullPath, basePath, StringComparison.OrdinalIgnoreCase)
                || fullPath.StartsWith(basePath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The number is turned into text and parsed. A numeric string parses to some T for any
        /// integer, so IsDefined is what rejects numbers without a named member.
        /// </summary>
        private static bool ValidateEnum<T>(int target, out T result)
            where T : struct
        {
            return Enum.TryParse(target.ToString() ?? string.Empty, out result)
                && Enum.IsDefined(typeof(T), result);
        }
    }
}
