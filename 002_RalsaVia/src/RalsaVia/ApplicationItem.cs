using System;
using System.Collections.Generic;
using RalsaVia.Abstraction;
using RalsaVia.Properties;
namespace RalsaVia
{
    /// <summary>
    /// This class represents a custom implementation of the <see cref="IApplicationItem"/> interface
    /// that houses the information needed to represent an application that is available to be installed.
    /// </summary>
    public class ApplicationItem : IApplicationItem
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ApplicationItem"/> class.
        /// </summary>
        /// <param name="productID">The product ID associated with this application.</param>
        /// <param name="applicationName">The application name.</param>
        /// <param name="applicationDescription">The application description.</param>
        /// <param name="installedVersion">The installed version of the application.</param>
        /// <param name="availableVersion">The available version of the application.</param>
        /// <param name="releaseNotes">The release notes associated with the application.</param>
        /// <param name="releaseNotesURI">The URI for the release notes associated with the application.</param>
        /// <param name="upgradeCode">The upgrade code for the application.</param>
        /// <param name="requiresElevation">Denotes whether or not the application requires elevation.</param>
        /// <param name="checksum">The checksum associated with the application.</param>
        /// <param name="isMachineContext">Denotes whether or not the application is installed in the machine context.</param>
        /// <param name="activationKeys">The activation keys associated with the application.</param>
        /// <param name="packagePath">The package path associated with the application.</param>
        /// <param name="installedApplication">The installed application.</param>
        public ApplicationItem(string productID,
                               string applicationName,
                               string applicationDescription,
                               Version installedVersion,
                               Version availableVersion,
                               string releaseNotes,
                               string releaseNotesURI,
                               string upgradeCode,
                               bool requiresElevation,
                               string checksum,
                               bool isMachineContext,
                               IReadOnlyCollection<ActivationKey> activationKeys,
                               string packagePath,
                               InstalledApplication installedApplication)
        {
            // Arguments are stored without null checks. Both selection flags start false.
            ProductID = productID;
            ApplicationName = applicationName;
            ApplicationDescription = applicationDescription;
            InstalledVersion = installedVersion;
            AvailableVersion = availableVersion;
            ReleaseNotes = releaseNotes;
            ReleaseNotesURI = releaseNotesURI;
            IsSelected = false;
            UpgradeCode = upgradeCode;
            RequiresElevation = requiresElevation;
            Checksum = checksum;
            IsMachineContext = isMachineContext;
            ActivationKeys = activationKeys;
            PackagePath = packagePath;
            // The concrete InstalledApplication is required here but exposed only as
            // IInstalledApplication.
            InstalledApplication = installedApplication;
        }

        /// <summary>
        /// Gets the product ID associated with this application.
        /// </summary>
        public string ProductID { get; private set; }

        /// <summary>
        /// Gets the application name.
        /// </summary>
        public string ApplicationName { get; private set; }

        /// <summary>
        /// Gets the application description.
        /// </summary>
        public string ApplicationDescription { get; private set; }

        /// <summary>
        /// Gets the installed version of the application.
        /// </summary>
        public Version InstalledVersion { get; private set; }

        /// <summary>
        /// Gets the installed version of the application to display.
        /// </summary>
        public string InstalledVersionDisplay
        {
            get
            {
                // Installed 1.2.0 with available 1.3.0 gives the update-available text built
                // around "1.2.0". Equal or older available versions show plain "1.2.0". With no
                // installed version the result is an empty string.
                if (AvailableVersion != null && InstalledVersion != null && AvailableVersion > InstalledVersion)
                {
                    return string.Format(Resources.ApplicationsList_UpdateAvailable, InstalledVersion.ToString());
                }
                else if (InstalledVersion != null)
                {
                    return InstalledVersion.ToString();
                }
                else
                {
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// Gets the available version of the application.
        /// </summary>
        public Version AvailableVersion { get; private set; }

        /// <summary>
        /// Gets the available version of the application to display. 
        /// </summary>
        public string AvailableVersionDisplay
        {
            // This is null when no version is available, unlike InstalledVersionDisplay, which
            // returns an empty string.
            get { return AvailableVersion?.ToString(); }
        }

        /// <summary>
        /// Gets the release notes associated with the application.
        /// </summary>
        public string ReleaseNotes { get; private set; }

        /// <summary>
        /// Gets the URI for the release notes associated with the application
        /// </summary>
        public string ReleaseNotesURI { get; private set; }

        /// <summary>
        /// Gets or sets denoting whether or not the application is selected for installation.
        /// </summary>
        public bool IsSelected { get; set; }

        /// <summary>
        /// Gets or sets denoting whether or not the application is selected due to contingencies.
        /// </summary>
        public bool SelectedDueToContingency { get; set; }

        /// <summary>
        /// Gets the upgradecode for the application.
        /// </summary>
        public string UpgradeCode { get; private set; }

        /// <summary>
        /// Gets denoting whether or not the application requires elevation.
        /// </summary>
        public bool RequiresElevation { get; private set; }

        /// <summary>
        /// Gets the checksum associated with the application.
        /// </summary>
        public string Checksum { get; private set; }

        /// <summary>
        /// Gets denoting whether or not the application is installed in the machine context.
        /// </summary>
        public bool IsMachineContext { get; private set; }

        /// <summary>
        /// Gets the activation keys associated with the application.
        /// </summary>
        public IReadOnlyCollection<ActivationKey> ActivationKeys { get; private set; }

        /// <summary>
        /// Gets the package path associated with the application.
        /// </summary>
        public string PackagePath { get; private set; }

        /// <summary>
        /// Gets the installed application.
        /// </summary>
        public IInstalledApplication InstalledApplication { get; private set; }

        /// <summary>
        /// Gives "Name 2.1.0" when an available version exists, otherwise the name alone.
        /// </summary>
        public override string ToString()
        {
            if(AvailableVersion != null)
            {
                return $"{ApplicationName} {AvailableVersion}"; 
            }
            return ApplicationName;
        }
    }
}
