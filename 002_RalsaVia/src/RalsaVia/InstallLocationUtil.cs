using RalsaVia.Abstraction;
using RalsaVia.Properties;
using System;
using System.Collections.Generic;
using System.IO;

namespace RalsaVia
{
    /// <summary>
    /// Where the user wants a product installed, and what is being installed.
    /// </summary>
    public class CustomInstallDirectoryInfo
    {
        public string ProductID { get; set; }

        public Version ProductVersion { get; set; }

        public CustomInstallLocation CustomInstallLocation { get; set; }

        public bool IsUpgrade { get; set; }

        public bool FromLFSetup { get; set; }
    }

    /// <summary>
    /// Checks custom install locations and turns them into installer properties.
    /// </summary>
    public static class InstallLocationUtil
    {
        /// <summary>
        /// Checks that both locations are absolute folder paths and normalizes them in place.
        /// </summary>
        public static void ValidateAndNormalize(CustomInstallLocation location)
        {
            if (location == null)
            {
                return;
            }

            location.INSTALLDIR = ValidateAndNormalize(location.INSTALLDIR);
            location.INSTALLDIR32 = ValidateAndNormalize(location.INSTALLDIR32);
        }

        /// <summary>
        /// Returns the full path of an absolute folder path; throws if it is relative, invalid or an existing file.
        /// </summary>
        public static string ValidateAndNormalize(string location)
        {
            if (string.IsNullOrWhiteSpace(location))
            {
                return location;
            }

            string fullPath;
            try
            {
                fullPath = Path.IsPathRooted(location) ? Path.GetFullPath(location) : null;
            }
            catch (Exception ex)
            {
                throw new ArgumentException(string.Format(Resources.Exception_Invalid_Custom_Install_Location, location), ex);
            }

            if (fullPath == null)
            {
                throw new ArgumentException(string.Format(Resources.Exception_Custom_Install_Location_NotAbsolute, location));
            }

            if (File.Exists(fullPath))
            {
                throw new ArgumentException(string.Format(Resources.Exception_Custom_Install_Location_ExistingFile, location));
            }

            return fullPath;
        }

        /// <summary>
        /// The installer properties (" INSTALLDIR=\"...\" INSTALLDIR32=\"...\"") for a custom install location.
        /// An upgrade keeps the existing location: the custom one is then ignored and a note says so.
        /// </summary>
        public static string GenerateCustomInstallLocationParameter(CustomInstallDirectoryInfo info, out List<string> notes)
        {
            notes = new List<string>();
            CustomInstallLocation location = info?.CustomInstallLocation;
            if (location == null || (string.IsNullOrEmpty(location.INSTALLDIR) && string.IsNullOrEmpty(location.INSTALLDIR32)))
            {
                return string.Empty;
            }

            if (info.IsUpgrade)
            {
                notes.Add(string.Format(Resources.Warning_Custom_Install_Location_Upgrade_Ignored, location.INSTALLDIR ?? location.INSTALLDIR32));
                return string.Empty;
            }

            string parameters = string.Empty;
            if (!string.IsNullOrEmpty(location.INSTALLDIR))
            {
                parameters += " " + Preamble.PreambleTypes.INSTALLDIR + "=\"" + location.INSTALLDIR + "\"";
            }
            if (!string.IsNullOrEmpty(location.INSTALLDIR32))
            {
                parameters += " " + Preamble.PreambleTypes.INSTALLDIR32 + "=\"" + location.INSTALLDIR32 + "\"";
            }
            return parameters;
        }
    }
}
